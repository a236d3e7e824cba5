/*
 * Tests for the lint and check commands, each run as a separate process against fixture folders
 * built on disk. LintApp and CheckApp write small multi-project layouts into fresh temp folders.
 * Each test runs the tool with different arguments and matches the summary lines it prints, whose
 * counts are tied to the exact contents of those fixtures. The fix test changes files in place and
 * then reads them back, so every test builds its own fixture rather than sharing one.
 */
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

public class LintCheckTests
{
    /// <summary>
    /// Web SDK project file that references the component package, so the folder is recognised as a
    /// project that uses the library.
    /// </summary>
    private const string NextUIProject = "<Project Sdk=\"Microsoft.NET.Sdk.Web\"><ItemGroup><PackageReference Include=\"NextUI.Blazor\" Version=\"1.0.0\" /></ItemGroup></Project>";

    /// <summary>
    /// Writes the lint fixture, whose counts the lint tests depend on. Editing any file here
    /// changes the expected totals of 1 error and 7 warnings, and the 2 auto-fixable problems.
    /// </summary>
    internal static string LintApp()
    {
        var root = TempDir("{\"name\":\"LintApp\"}");
        Write(root, "LintApp.csproj", NextUIProject);
        Write(root, "App.razor", "<Router AppAssembly=\"typeof(App).Assembly\">\n  <Found Context=\"routeData\"><RouteView RouteData=\"routeData\" /></Found>\n</Router>\n");
        // The heading is a hard-coded literal, and the page has no @inject line, which the fix
        // later adds right after @inherits.
        Write(root, "Pages/Counter.razor", "@page \"/counter\"\n@inherits SxComponentBase\n\n<h1>计数器</h1>\n");
        // Two of the colour literals are in rules and one is inside a CSS comment. The style files
        // below each add one more literal.
        Write(root, "Pages/Counter.razor.css", "/* header colour #abc */\nh1 { color: #ff0000; }\n.ok { color: var(--sx-primary); }\n");
        Write(root, "Styles/site.scss", ".btn { border: 1px solid #333; }\n");
        Write(root, "wwwroot/css/app.css", "body { color: #000; }\n");
        // The endpoint group maps one route with a feature-access requirement and one without. Of
        // the two agent actions, one has a Name and the other is only marked ReadOnly.
        Write(root, "src/NextUI.Sites.Server/SitesEndpoints.cs", """
            namespace NextUI.Sites.Server;
            public static class SitesEndpoints
            {
                public static void MapSites(WebApplication app)
                {
                    var group = app.MapGroup("/api/sites").RequireAuthorization();
                    group.MapGet("/", () => "list");
                    group.MapPost("/", () => "create")
                        .RequireFeatureAccess("sites", "create");
                }
                [SxAgentAction(Domain = "admin.access-control", Name = "delete-role")]
                public static Task DeleteRoleAsync(string id) => Task.CompletedTask;
                [SxAgentAction(Domain = "admin.access-control", ReadOnly = true)]
                public static Task ListRolesAsync() => Task.CompletedTask;
            }
            """);
        // One nav item carries a RequiredPermission and the other does not.
        Write(root, "src/NextUI.Sites/SitesModuleUi.cs", """
            public sealed class SitesModuleUi : IAdminModuleUi
            {
                public AdminModuleNavItem[] NavItems { get; } =
                [
                    new AdminModuleNavItem("Sites", "/admin/sites"),
                    new AdminModuleNavItem("Domains", "/admin/domains", RequiredPermission: new("sites", "read"))
                ];
            }
            """);
        return root;
    }

    /// <summary>
    /// Writes a two-project fixture in which every checker has something to inspect.
    /// </summary>
    internal static string CheckApp()
    {
        var root = TempDir("{\"name\":\"CheckApp\"}");
        // The Server uses the package at 1.2.0 while the Client below uses 1.1.0, which gives the
        // multiple-versions report. NextUI.Tokens is 1.2.0 in both files, but here in
        // child-element form and in the Client as an attribute.
        Write(root, "Server/Server.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\"><ItemGroup><PackageReference Include=\"NextUI.Blazor\" Version=\"1.2.0\" /><PackageReference Include=\"NextUI.Tokens\"><Version>1.2.0</Version></PackageReference></ItemGroup></Project>");
        Write(root, "Client/Client.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><ItemGroup><PackageReference Include=\"NextUI.Blazor\" Version=\"1.1.0\" /><PackageReference Include=\"NextUI.Tokens\" Version=\"1.2.0\" /></ItemGroup></Project>");
        Write(root, "Server/Program.cs", "var builder = WebApplication.CreateBuilder(args);\n");
        Write(root, "Client/Program.cs", "builder.Services.AddNextUI();\n");
        Write(root, "Client/wwwroot/index.html", "<!DOCTYPE html><html><head><link href=\"css/app.css\" rel=\"stylesheet\" /></head><body></body></html>");
        Write(root, "Client/wwwroot/css/app.css", "body {}");
        // The Server profile sets Production and uses port 5000, which the Client profile also
        // uses.
        Write(root, "Server/Properties/launchSettings.json", "{\"profiles\":{\"http\":{\"applicationUrl\":\"http://localhost:5000;https://localhost:5001\",\"environmentVariables\":{\"ASPNETCORE_ENVIRONMENT\":\"Production\"}}}}");
        Write(root, "Client/Properties/launchSettings.json", "{\"profiles\":{\"http\":{\"applicationUrl\":\"http://localhost:5000\"}}}");
        Write(root, "Server/Resources/SharedResource.zh-CN.resx", "<root/>");
        // The Locales folder is created empty, which the localization checker reports once
        // AddLocalization is found.
        Directory.CreateDirectory(Path.Combine(root, "Shared/Locales"));
        return root;
    }

    [Fact]
    public void Lint_lists_its_rules()
    {
        // TempDir() with no argument still writes an nx.json, so the rule list is printed for a
        // folder holding no other files.
        var result = Run(TempDir(), "lint", "--list-rules");
        foreach (var id in new[] { "NX001", "NX003", "NX007", "NX010" }) Assert.Contains(id, result.Output);
    }

    [Fact]
    public void Lint_reports_each_rule_and_filters_by_path_and_rule()
    {
        var root = LintApp();
        var all = Run(root, "lint");
        // The second argument to Assert.True prints the full output when the match fails.
        Assert.True(all.Has("共发现: 1 个错误, 7 个警告") && all.Has("提示: 有 2 个问题可自动修复"), all.Output);
        // This call and the next differ only in the order of their arguments, yet expect different
        // counts. With the path first, one NX007 warning is counted; with the path after the rule
        // id, two are.
        Assert.True(Run(root, "lint", "Pages", "--rule", "NX007").Has("共发现: 1 个警告"));
        Assert.True(Run(root, "lint", "--rule", "NX007", "Pages").Has("共发现: 2 个警告"));
        // The full run gave 7 warnings. With both rules disabled 1 remains, so NX007 and NX010
        // together give 6. NX010 alone gives 4, which leaves 2 for NX007, matching the count
        // above.
        var withoutCss = Run(root, "lint", "--disable", "NX007", "NX010");
        Assert.True(withoutCss.Has("共发现: 1 个错误, 1 个警告"), withoutCss.Output);
        var nx010 = Run(root, "lint", "--rule", "NX010");
        Assert.True(nx010.Has("共发现: 4 个警告"), nx010.Output);

        // The folder has only a bare router and no project file, and must report nothing.
        var generic = TempDir();
        Write(generic, "App.razor", "<Router />");
        Assert.Contains("没有发现问题！", Run(generic, "lint").Output);

        var routes = TempDir();
        Write(routes, "Roles.csproj", NextUIProject);
        Write(routes, "Pages/[slug]/Item.razor", "@page \"/item\"\n@inherits SxComponentBase\n\n<h1>标题</h1>\n");
        Write(routes, "src/NextUI.Roles.Server/RolesEndpoints.cs", """
            public static class RolesEndpoints
            {
                [SxAgentAction(Domain = AccessControlFeatureKey, Name = "delete-role")]
                public static System.Threading.Tasks.Task DeleteRoleAsync(string id) => Task.CompletedTask;
                [SxAgentAction(Domain = AccessControlFeatureKey, ReadOnly = true)]
                public static Task ListRolesAsync() => Task.CompletedTask;
            }
            """);
        var located = Run(routes, "lint");
        Assert.True(located.Has("Pages/[slug]/Item.razor:2") && located.Has("'DeleteRoleAsync'") && located.Has("RolesEndpoints.cs:3:5"), located.Output);
    }

    [Fact]
    public void Lint_fix_rewrites_NX001_and_NX003_in_place()
    {
        var root = LintApp();
        Write(root, "Shared/MainLayout.razor", "@inherits LayoutComponentBase\n@using Shop.Shared\n\n<main>@Body</main>\n");
        // The fixture had 2 auto-fixable problems, and the added layout makes a third.
        Assert.Contains("已修复 3 个问题。", Run(root, "lint", "--fix").Output);
        Assert.Contains("<SxAppRoot>", File.ReadAllText(Path.Combine(root, "App.razor")));
        // The wrapper is inserted after the directive lines and the blank line, just before the
        // first markup.
        Assert.StartsWith("@inherits LayoutComponentBase\n@using Shop.Shared\n\n<SxAppRoot>\n<main>", File.ReadAllText(Path.Combine(root, "Shared/MainLayout.razor")));
        // Carriage returns are removed before matching, so the check holds whichever line ending
        // the fix writes.
        Assert.Contains("@inherits SxComponentBase\n@inject INextUILocalizer L", File.ReadAllText(Path.Combine(root, "Pages/Counter.razor")).Replace("\r", ""));
        // A second run of the two fixed rules must find nothing, showing that the fix leaves no
        // remaining issue.
        Assert.Contains("没有发现问题！", Run(root, "lint", "--rule", "NX001", "NX003").Output);
    }

    [Fact]
    public void Check_lists_checkers_with_applicability()
    {
        var app = Run(CheckApp(), "check", "--list");
        // The match ignores case, so each checker id may be printed in any casing.
        foreach (var id in new[] { "NX-PKG-001", "NX-SVC-001", "NX-ASSET-001", "NX-LAUNCH-001", "NX-L10N-001" }) Assert.Contains(id, app.Output, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("不适用", app.Output);
        // Splitting on the marker yields one more part than there are matches. In an empty folder,
        // all five checkers must be marked not applicable.
        Assert.Equal(5, Run(TempDir(), "check", "--list").Output.Split("不适用").Length - 1);
    }

    [Fact]
    public void Check_runs_every_checker_and_one_by_id()
    {
        var root = CheckApp();
        var verbose = Run(root, "check", "--verbose");
        Assert.True(verbose.Has("检查结果: 1 个错误, 7 个警告, 7 个通过"), verbose.Output);
        Assert.True(verbose.Has("包 NextUI.Blazor 存在多个版本"));
        // The id is given in lower case, so checker lookup must ignore case.
        Assert.True(Run(root, "check", "--checker", "nx-svc-001").Has("1 个警告"));
        Assert.True(Run(root, "check", "--checker", "NOPE").Has("未找到检查器: NOPE"));
        Assert.Contains("所有检查通过！", Run(TempDir(), "check").Output);
    }

    [Fact]
    public void Check_flags_bad_launch_settings_missing_wwwroot_and_ignores_bin_only_by_segment()
    {
        var root = CheckApp();
        // The Client now uses port 5002 in both of its profiles. The run must not mention port
        // 5002, but must still report the Production setting in the Server file.
        Write(root, "Client/Properties/launchSettings.json", "{\"profiles\":{\"http\":{\"applicationUrl\":\"http://localhost:5002\"},\"https\":{\"applicationUrl\":\"https://localhost:5003;http://localhost:5002\"}}}");
        var launch = Run(root, "check", "--checker", "NX-LAUNCH-001");
        Assert.True(launch.Has("Production 环境") && !launch.Has("端口 5002"), launch.Output);
        Write(root, "Client/Properties/launchSettings.json", "{ broken");
        Assert.True(Run(root, "check", "--checker", "NX-LAUNCH-001").Has("launchSettings.json 解析失败"));
        // Deleting the Client's wwwroot, the only one in the fixture, triggers the missing-folder
        // report.
        Directory.Delete(Path.Combine(root, "Client/wwwroot"), true);
        Assert.True(Run(root, "check", "--checker", "NX-ASSET-001").Has("未找到 wwwroot 目录"));

        // The root folder name contains "bin", so a path filter that matched text rather than
        // whole segments would skip the entire fixture.
        var robin = Path.Combine(TempDir(null), "robin");
        Directory.Move(CheckApp(), robin);
        Write(robin, "Server/Program.cs", "builder.Services.AddLocalization();\n");
        // This copy sits under a real bin segment and must be ignored.
        Write(robin, "Server/bin/Program.cs", "builder.Services.AddLocalization();\n");
        var l10n = Run(robin, "check", "--checker", "NX-L10N-001");
        // The only warning is the empty Locales folder. This shows that Server/Program.cs under
        // the robin folder was read and its AddLocalization was found.
        Assert.True(l10n.Has("资源目录为空: Shared/Locales") && l10n.Has("检查结果: 1 个警告"), l10n.Output);
        File.Delete(Path.Combine(robin, "Server/Program.cs"));
        // With that file deleted, the only AddLocalization left is under bin. Reporting that the
        // middleware is missing shows that the bin copy was skipped.
        Assert.True(Run(robin, "check", "--checker", "NX-L10N-001").Has("检测到本地化资源但未配置本地化中间件"));
    }
}

/*
 * Tests for project creation from a template package and for the doctor command. A template
 * package is built once per test run from the repository's template sources and placed in a
 * per-test local feed under a private HOME. The tool's new command then has to install it from
 * that feed. The doctor tests use the same private HOME to start from a machine state with no
 * local feed or global config, then check what --fix creates and how spec-kit and agent-rule drift
 * is reported.
 */
using System.Diagnostics;
using Nx.Engine;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

/// <summary>nx new through the stand-in template pack in a private local feed, and nx doctor on what it makes.</summary>
public class NewDoctorTests
{
    /// <summary>
    /// Lazy makes every test share one pack. The first Home call that needs the package runs dotnet
    /// pack, and later calls reuse the file.
    /// </summary>
    private static readonly Lazy<string> Package = new(() =>
    {
        var work = TempDir(null);
        var source = Path.Combine(RepoRoot, "stubs/NextUI.Templates");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            // Relative paths are split into segments on '/', so any file under a bin or obj folder
            // is left out of the pack copy.
            if (relative.Split('/').Any(part => part is "bin" or "obj")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, "pack", relative))!);
            File.Copy(file, Path.Combine(work, "pack", relative));
        }
        var pack = Exec(new ProcessStartInfo("dotnet", ["pack", Path.Combine(work, "pack"), "-o", Path.Combine(work, "feed")])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        });
        Assert.True(pack.ExitCode == 0, pack.Output + pack.Error);
        // Single throws unless pack produced exactly one matching package.
        return Directory.GetFiles(Path.Combine(work, "feed"), "NextUI.Templates.*.nupkg").Single();
    });

    /// <summary>A private HOME (local feed, template store) that keeps the machine's NuGet package cache.</summary>
    private static (string Work, Dictionary<string, string> Env) Home(bool withFeed = true)
    {
        // TempDir(null) writes no nx.json, so the home folder itself is not a project.
        var home = TempDir(null);
        if (withFeed)
        {
            Directory.CreateDirectory(Path.Combine(home, "local-nuget"));
            // The package is copied into the local-nuget folder of this private HOME. That is the
            // folder the doctor tests report as the local NuGet feed.
            File.Copy(Package.Value, Path.Combine(home, "local-nuget", Path.GetFileName(Package.Value)));
        }
        var work = Path.Combine(home, "work");
        Directory.CreateDirectory(work);
        // The existing package cache is kept, either from NUGET_PACKAGES or from the user's
        // default .nuget/packages folder. This lets restores reuse it even though HOME is
        // redirected.
        var packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        // HOME and DOTNET_CLI_HOME both point at the temp folder, so template installs and CLI
        // state do not touch the real profile.
        return (work, new Dictionary<string, string> { ["HOME"] = home, ["DOTNET_CLI_HOME"] = home, ["NUGET_PACKAGES"] = packages });
    }

    [Fact]
    public void New_creates_each_kind_from_the_local_feed_with_its_toolchain()
    {
        var (work, env) = Home();
        // This is the first creation in a fresh HOME, so the template is missing and must be
        // installed from the local feed, which the messages confirm.
        var shop = Run(work, env, "new", "web-admin", "-n", "Shop");
        Assert.True(shop.Has("提示: 模版 'nextui-web-admin' 未安装或不可用。") && shop.Has("正在尝试从本地仓库安装...")
            && shop.Has("找到模版包: NextUI.Templates.0.1.0.nupkg") && shop.Has("✅ 项目创建成功！") && shop.Has("✅ Nx 工具链初始化完成。"), shop.Output);
        var root = Path.Combine(work, "Shop");
        var config = NxConfig.Load(root);
        // Both run targets are read from the generated nx.json through NxConfig.Load.
        Assert.Equal((5050, "Client/Shop.Client.csproj"), (config.RunTargets["app"].Port, config.RunTargets["client"].ProjectPath));
        foreach (var file in new[] { "nx", "nx.ps1", "nx.csx", "AGENTS.md", ".nextui/docs.lock", "docs/specs/kit/conventions/spec-conventions.md", "docs/specs/app/README.md" })
            Assert.True(File.Exists(Path.Combine(root, file)), file);
        Assert.Contains("SUCCESS: Hello from Shop nx.csx!", Run(root, env, "hello").Output);
        var build = Exec(new ProcessStartInfo("dotnet", ["build", "Shop.csproj"]) { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
        Assert.True(build.ExitCode == 0, build.Output);

        var site = Run(work, env, "new", "public-site", "-n", "Site");
        // The template pack was installed by the previous creation in the same HOME, so no install
        // message appears here.
        Assert.DoesNotContain("未安装", site.Output);
        Assert.Equal(["app"], NxConfig.Load(Path.Combine(work, "Site")).RunTargets.Keys);

        Run(work, env, "new", "maui-app", "-n", "Mobile");
        var mobile = NxConfig.Load(Path.Combine(work, "Mobile"));
        // The mobile template gives a project type name, seven run targets, and a publish profile
        // for the mobile target.
        Assert.Equal(("nextui-app", 7, "mobile.publish.json"), (mobile.ProjectTypeName, mobile.RunTargets.Count, mobile.PublishTargets["mobile"].ProfilePath));

        var unknown = Run(work, env, "new", "nosuch", "-n", "X");
        Assert.True(unknown.Has("❌ 项目创建失败。"), unknown.Output);
        // A failed creation must not leave a project folder behind.
        Assert.False(Directory.Exists(Path.Combine(work, "X")));
    }

    [Fact]
    public void Doctor_reports_a_fresh_folder_and_fix_creates_feed_config_and_script()
    {
        // Without a feed, doctor starts with no local NuGet folder, which is what the first report
        // expects.
        var (work, env) = Home(withFeed: false);
        var before = Run(work, env, "doctor");
        Assert.True(before.Has("本地 NuGet 仓库: 未找到") && before.Has("全局 NuGet.Config: 缺失") && before.Has("项目脚本 (nx.csx): 缺失 (可选)") && before.Has("运行时环境: .NET 10"), before.Output);
        // The spec-kit line appears only once spec-kit has been synced into the folder.
        Assert.DoesNotContain("设计规范", before.Output);

        var fix = Run(work, env, "doctor", "--fix");
        // Each repair prints one success marker, and three are expected: the feed folder,
        // NuGet.Config and nx.csx.
        Assert.Equal(3, fix.Text.Split("✅ 修复成功。").Length - 1);
        Assert.True(Directory.Exists(Path.Combine(env["HOME"], "local-nuget")));
        Assert.True(File.Exists(Path.Combine(work, "NuGet.Config")) && File.Exists(Path.Combine(work, "nx.csx")));
        var after = Run(work, env, "doctor");
        Assert.True(after.Has("本地 NuGet 仓库: 已就绪") && after.Has("项目脚本 (nx.csx): 存在"), after.Output);
        Assert.Contains("SUCCESS: Hello from nx.csx!", Run(work, env, "hello").Output);

        // A project targeting an android framework makes doctor list the android workload as
        // missing.
        Write(work, "Mobile/Mobile.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0-android</TargetFramework></PropertyGroup></Project>");
        Assert.True(Run(work, env, "doctor").Has("移动平台 Workloads: 缺失 (android)"));
    }

    [Fact]
    public void Doctor_reports_spec_kit_and_agent_rules_state()
    {
        var root = TempDir();
        // Both sync calls must run first, so that docs.lock, the spec tree and AGENTS.md exist.
        Run(root, "sync", "--add", "spec-kit");
        Run(root, "sync", "--add", "agents");
        var clean = Run(root, "doctor");
        Assert.True(clean.Has("设计规范 (spec-kit): 最新 (1.0.0)") && clean.Has("Agent 规则 (AGENTS.md): 最新 (hash="), clean.Output);

        var agentsMd = Path.Combine(root, "AGENTS.md");
        // The 8-hex-digit hash in the AGENTS.md marker is replaced with a different value, so the
        // stored hash no longer matches the content.
        File.WriteAllText(agentsMd, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(agentsMd), "NEXTUI-AGENTS hash=[0-9a-f]{8}", "NEXTUI-AGENTS hash=00000000"));
        var lockPath = Path.Combine(root, ".nextui/docs.lock");
        // Lowering the locked version below 1.0.0 makes spec-kit report as out of date.
        File.WriteAllText(lockPath, File.ReadAllText(lockPath).Replace("\"version\": \"1.0.0\"", "\"version\": \"0.9.0\""));
        var stale = Run(root, "doctor");
        Assert.True(stale.Has("Agent 规则 (AGENTS.md): 已过期") && stale.Has("设计规范 (spec-kit): 已过期"), stale.Output);

        File.Delete(Path.Combine(root, "docs/specs/kit/conventions/copy-conventions.md"));
        // The version is put back first, so the only fault left is the deleted file, which doctor
        // must name by its path under the kit tree.
        File.WriteAllText(lockPath, File.ReadAllText(lockPath).Replace("\"version\": \"0.9.0\"", "\"version\": \"1.0.0\""));
        Assert.True(Run(root, "doctor").Has("设计规范 (spec-kit): managed 树被手改/缺文件 (conventions/copy-conventions.md)"));
    }
}

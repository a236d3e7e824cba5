/*
 * End-to-end tests for the build, test, watch and stop commands, plus a direct test of
 * ProjectGraph build ordering. Sample creates a web project and a console project with dotnet new.
 * It writes an nx.json in which the web project depends on the console one, and defines an app run
 * target on a given port. Most tests start the tool through NxRunner.Run and check its messages,
 * exit code and the files it leaves behind. The watch test starts the tool directly, polls the app
 * over HTTP, and always kills the process tree at the end.
 */
using System.Diagnostics;
using System.Net.Http;
using Nx.Engine;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

/// <summary>nx build, test, watch and stop on a small sample with a web project and a console project.</summary>
public class RunTests
{
    /// <summary>
    /// Runs a dotnet command in the given folder and fails the test unless it exits with 0.
    /// </summary>
    private static void Dotnet(string dir, params string[] args)
    {
        var result = Exec(new ProcessStartInfo("dotnet", args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
    }

    private static string Sample(int port = 5050)
    {
        var root = TempDir($$"""
            { "name": "Sample",
              "projects": [ { "id": "webapp", "path": "WebApp/WebApp.csproj", "dependencies": ["consoleapp"] },
                            { "id": "consoleapp", "path": "ConsoleApp/ConsoleApp.csproj", "dependencies": [] } ],
              "runTargets": {
                "app": { "project": "WebApp/WebApp.csproj", "port": {{port}}, "args": ["--urls", "http://127.0.0.1:{{port}}"],
                         "environmentVariables": { "ASPNETCORE_ENVIRONMENT": "Development" } },
                "console": { "project": "ConsoleApp/ConsoleApp.csproj" } } }
            """);
        Dotnet(root, "new", "web", "-o", "WebApp");
        Dotnet(root, "new", "console", "-o", "ConsoleApp");
        // The solution is made in the classic sln format, which the --net test later edits as
        // plain text.
        Dotnet(root, "new", "sln", "--format", "sln", "-n", "NextUI");
        Dotnet(root, "sln", "NextUI.sln", "add", "WebApp/WebApp.csproj", "ConsoleApp/ConsoleApp.csproj");
        return root;
    }

    private static void TestProject(string root, string name)
    {
        // Writes an xUnit test project by hand under tests/<name>.
        Write(root, $"tests/{name}/{name}.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework><IsPackable>false</IsPackable></PropertyGroup>
              <ItemGroup>
                <PackageReference Include="Microsoft.NET.Test.Sdk" Version="18.0.1" />
                <PackageReference Include="xunit" Version="2.9.3" />
                <PackageReference Include="xunit.runner.visualstudio" Version="3.1.5" />
              </ItemGroup>
            </Project>
            """);
        // The single test fails only when FAIL_SAMPLE is set in the environment, so the caller
        // decides whether it passes.
        Write(root, $"tests/{name}/T.cs", "public class T { [Xunit.Fact] public void Works() => Xunit.Assert.Null(System.Environment.GetEnvironmentVariable(\"FAIL_SAMPLE\")); }");
    }

    [Fact]
    public void Build_runs_in_dependency_order_per_project_with_rebuild_and_solution()
    {
        var root = Sample();
        var all = Run(root, "build");
        Assert.Equal(0, all.ExitCode);
        // The dependency webapp → consoleapp means consoleapp's success line must appear first in
        // the output.
        Assert.True(all.Output.IndexOf("✅ consoleapp 构建成功") < all.Output.IndexOf("✅ webapp 构建成功") && all.Has("构建完成"), all.Output);

        // The marker in the dependency's bin folder shows that --rebuild also cleans the
        // dependencies of the selected project.
        Write(root, "ConsoleApp/bin/marker", "x");
        var rebuild = Run(root, "build", "--rebuild", "--project", "webapp");
        Assert.True(rebuild.Has("将构建 webapp 及其依赖 (共 2 个项目)"), rebuild.Output);
        Assert.False(File.Exists(Path.Combine(root, "ConsoleApp/bin/marker")));

        Assert.True(Run(root, "build", "--solution").Has("✅ 解决方案构建成功"));
        var unknown = Run(root, "build", "--project", "nosuch");
        // An unknown project still exits with 0. It prints an error and lists each known id with
        // its path.
        Assert.True(unknown.ExitCode == 0 && unknown.Has("错误: 未找到项目") && unknown.Has("consoleapp → ConsoleApp/ConsoleApp.csproj"), unknown.Output);

        File.AppendAllText(Path.Combine(root, "ConsoleApp/Program.cs"), "\nthis does not compile\n");
        var broken = Run(root, "build");
        Assert.Equal(1, broken.ExitCode);
        // The failure message may be on either stream, so both are searched.
        Assert.Contains("Build failed for consoleapp", broken.Error + broken.Output);
    }

    [Fact]
    public void Build_net_keeps_projects_that_target_plain_net10()
    {
        var root = TempDir();
        Dotnet(root, "new", "console", "-o", "ConsoleApp");
        // Mobile targets only mobile frameworks. Multi also targets plain net10.0.
        Write(root, "Mobile/Mobile.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFrameworks>net10.0-android;net10.0-ios</TargetFrameworks></PropertyGroup></Project>");
        Write(root, "Multi/Multi.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFrameworks>net10.0;net10.0-android</TargetFrameworks></PropertyGroup></Project>");
        Dotnet(root, "new", "sln", "--format", "sln", "-n", "NextUI");
        Dotnet(root, "sln", "NextUI.sln", "add", "ConsoleApp/ConsoleApp.csproj");
        // dotnet sln add would evaluate the mobile projects, which needs workloads, so they are listed by hand.
        var sln = File.ReadAllText(Path.Combine(root, "NextUI.sln"));
        // Each entry uses the C# project type GUID with a new upper-case project GUID. The doubled
        // braces in the interpolated string produce literal braces.
        var mobile = string.Concat(new[] { "Mobile", "Multi" }.Select(name =>
            $"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{name}\", \"{name}\\{name}.csproj\", \"{{{Guid.NewGuid().ToString().ToUpperInvariant()}}}\"\nEndProject\n"));
        // Adding 1 moves past the newline, so the entries are inserted just before the Global
        // section.
        var global = sln.IndexOf("\nGlobal", StringComparison.Ordinal) + 1;
        File.WriteAllText(Path.Combine(root, "NextUI.sln"), sln.Insert(global, mobile));

        var result = Run(root, "build", "--net");
        Assert.True(result.Has("✅ net10.0 构建成功"), result.Output);
        // The filter written under .tmp must keep ConsoleApp and Multi, which target plain
        // net10.0, and leave out Mobile.
        var filter = File.ReadAllText(Path.Combine(root, ".tmp/nx-dev-net.slnf"));
        Assert.Contains("ConsoleApp/ConsoleApp.csproj", filter);
        Assert.DoesNotContain("Mobile", filter);
        Assert.Contains("Multi/Multi.csproj", filter);
    }

    [Fact]
    public void Test_runs_the_orchestrator_script_or_dotnet_test_per_project()
    {
        // The root folder's own name contains "e2e". The later fast run must still find one test
        // project beneath it.
        var root = Path.Combine(TempDir(null), "my-e2e-work");
        // The script echoes its arguments and exits with RUNALL_EXIT, which defaults to 0.
        Write(root, "tests/run-all.sh", "echo \"run-all $*\"\nexit ${RUNALL_EXIT:-0}\n");
        // With --all and --filter X, the script receives "full X". A plain test run passes "fast".
        Assert.Contains("run-all full X", Run(root, "test", "--all", "--filter", "X").Output);
        Assert.Contains("run-all fast", Run(root, "test").Output);
        // The script's exit code of 1 must become the tool's exit code.
        Assert.Equal(1, Run(root, new Dictionary<string, string> { ["RUNALL_EXIT"] = "1" }, "test").ExitCode);

        // Once the script is removed, the tool falls back to running dotnet test on each test
        // project.
        File.Delete(Path.Combine(root, "tests/run-all.sh"));
        TestProject(root, "Sample.Tests");
        TestProject(root, "Sample.E2E.Tests");
        var fast = Run(root, "test");
        // The fast run finds only one of the two projects, while --all below finds both.
        Assert.True(fast.Has("找到 1 个测试项目") && fast.Has("✅ 所有测试通过！"), fast.Output);
        Assert.True(Run(root, "test", "--all", "--filter", "Works").Has("找到 2 个测试项目"));
        // The variable reaches the test process, so the sample test fails and the tool exits with
        // 1.
        var failing = Run(root, new Dictionary<string, string> { ["FAIL_SAMPLE"] = "1" }, "test");
        Assert.True(failing.ExitCode == 1 && failing.Has("❌ 部分测试失败"), failing.Output);
        Assert.Contains("Tests failed", failing.Error);
    }

    [Fact]
    public void Watch_serves_the_app_and_stop_frees_its_port()
    {
        // Each run gets its own free port, and Sample writes that port into the app target.
        var port = FreePort();
        var root = Sample(port);
        // The marker must be gone once the app serves, which shows that --clean emptied bin before
        // starting.
        Write(root, "WebApp/bin/marker", "x");
        // The process is started directly rather than through Run, because watch keeps running
        // until it is killed.
        var startInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "nx.dll"), "watch", "app", "--clean"])
        {
            WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        startInfo.Environment["NO_COLOR"] = "1";
        using var watch = Process.Start(startInfo)!;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            string? reply = null;
            // Up to 120 attempts are made, each waiting up to 2 s for a reply, with a 0.5 s pause
            // after a failure. .Result wraps a refused connection or a timeout in an
            // AggregateException.
            for (var i = 0; i < 120 && reply == null; i++)
            {
                try { reply = http.GetStringAsync($"http://127.0.0.1:{port}/").Result; }
                catch (AggregateException) { Thread.Sleep(500); }
            }
            Assert.Equal("Hello World!", reply);
            Assert.False(File.Exists(Path.Combine(root, "WebApp/bin/marker")));

            // The target is given as APP, so stop must match the name without regard to case, and
            // it echoes the name as typed.
            var stop = Run(root, "stop", "APP");
            Assert.True(stop.Has($"停止 APP (端口 {port})") && stop.Has("✅ APP 已停止"), stop.Output);
            // lsof prints the PIDs listening on the port. An empty result means no process still
            // holds it.
            var lsof = Exec(new ProcessStartInfo("lsof", ["-nP", $"-iTCP:{port}", "-sTCP:LISTEN", "-t"]) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
            Assert.Equal("", lsof.Output.Trim());
            Assert.Contains("app 未在运行", Run(root, "stop", "app").Output);
        }
        finally
        {
            // Kill(true) ends the whole process tree even if an assertion fails.
            watch.Kill(true);
        }
        Assert.Contains("✅ console 已停止", Run(root, "stop", "console").Output);
        var none = Run(root, "stop");
        // With no target, stop prints its usage line and still exits with 0.
        Assert.True(none.Has("用法: nx stop <target> 或 nx stop --all") && none.ExitCode == 0, none.Output);
        Assert.True(Run(root, "stop", "nosuch").Has("错误: 未知运行目标 'nosuch'"));
        var all = Run(root, "stop", "--all");
        Assert.True(all.Has("app 未在运行") && all.Has("✅ console 已停止"), all.Output);
        Assert.Contains("错误: 未知监视目标", Run(root, "watch", "nosuch").Output);
    }

    [Fact]
    public void Build_order_puts_dependencies_first_and_rejects_cycles()
    {
        // Builds a project whose path is its id with ".csproj" appended.
        NxProject P(string id, params string[] deps) => new() { Id = id, Path = id + ".csproj", Dependencies = [.. deps] };
        // web depends on ghost, which is not in the list. The expected orders show that it is
        // skipped rather than treated as an error.
        var projects = new[] { P("web", "lib", "ghost"), P("lib", "core"), P("core"), P("tool") };
        // Dependencies come before the projects that use them. The independent tool comes last,
        // after the web chain.
        Assert.Equal(["core", "lib", "web", "tool"], ProjectGraph.GetBuildOrder(projects).Select(p => p.Id));
        // With a target, only the target and its dependencies are returned, and an unknown target
        // yields an empty list.
        Assert.Equal(["core", "lib", "web"], ProjectGraph.GetBuildOrder(projects, "web").Select(p => p.Id));
        Assert.Empty(ProjectGraph.GetBuildOrder(projects, "nosuch"));
        // The two-project cycle must throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ProjectGraph.GetBuildOrder([P("a", "b"), P("b", "a")]));
    }
}

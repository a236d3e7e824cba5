/*
 * Tests nx's command-line front end in temporary directories. It covers the help listing and the
 * version line. It covers init writing nx.json run targets and launcher scripts, and a project
 * nx.csx that adds commands or fails to load. It also covers the bash launcher building from a
 * copied source tree and the lookup of the nearest nx.json. Checks read output text and exit
 * codes, and read the saved configuration through NxConfig.Load.
 */
using System.Diagnostics;
using Nx.Engine;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

public class CoreTests
{
    [Fact]
    public void Help_lists_the_registered_commands()
    {
        var result = Run(TempDir(), "--help");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("nx [command] [options]", result.Output);
        // Each name is matched with two leading spaces and one trailing space, as a row of the
        // listing. A name that only appears inside a description does not count.
        foreach (var name in new[] { "init", "new", "doctor", "doc", "sync", "ai", "identity", "icons", "check", "lint", "build", "test", "watch", "stop", "deploy", "samplex-linux" })
        {
            Assert.Contains($"  {name} ", result.Output);
        }
    }

    [Fact]
    public void Version_is_the_first_line_even_with_a_project_script()
    {
        var root = TempDir();
        File.WriteAllText(Path.Combine(root, "nx.csx"), "LogInfo(\"loaded\");");
        // A script that logs when it loads must not push the version off the first line.
        var result = Run(root, "--version");
        Assert.StartsWith("1.4.0", result.Output.Split('\n')[0]);
    }

    [Fact]
    public void Init_writes_config_run_targets_and_launchers_and_keeps_user_edits()
    {
        var root = TempDir(null);
        var app = Path.Combine(root, "MyApp");
        // The root web project and an Api project whose launchSettings names port 5123. init must
        // keep 5123 for api and give the root project 5050.
        Write(app, "MyApp.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\" />");
        Write(app, "Api/Api.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\" />");
        Write(app, "Api/Properties/launchSettings.json", "{\"profiles\":{\"http\":{\"applicationUrl\":\"http://localhost:5123\"}}}");

        var first = Run(app, "init");
        Assert.True(first.Has("✅ nx.json 已创建。") && first.Has("✨ Nx 初始化完成！"), first.Output);
        var config = NxConfig.Load(app);
        Assert.Equal("MyApp", config.Name);
        Assert.Equal(5050, config.RunTargets["myapp"].Port);
        // A myapp.client target at Client/MyApp.Client.csproj is expected even though no such file
        // was written.
        Assert.Equal("Client/MyApp.Client.csproj", config.RunTargets["myapp.client"].ProjectPath);
        Assert.Equal(5123, config.RunTargets["api"].Port);
        Assert.StartsWith("#!/bin/bash\n# NextUI CLI Jump Script", File.ReadAllText(Path.Combine(app, "nx")));
        // The bash launcher must carry the owner-execute bit.
        Assert.True(File.GetUnixFileMode(Path.Combine(app, "nx")).HasFlag(UnixFileMode.UserExecute));
        Assert.True(File.Exists(Path.Combine(app, "nx.ps1")));

        // Changing the api port to 6000 and running init again checks that existing targets are
        // completed rather than overwritten.
        File.WriteAllText(Path.Combine(app, "nx.json"), File.ReadAllText(Path.Combine(app, "nx.json")).Replace("5123", "6000"));
        var second = Run(app, "init");
        Assert.True(second.Has("检测到已有 nx.json，准备补全 runTargets..."), second.Output);
        Assert.Equal(6000, NxConfig.Load(app).RunTargets["api"].Port);
    }

    [Fact]
    public void Project_script_adds_commands_and_a_broken_one_is_reported()
    {
        var root = TempDir();
        // The script uses Command, LogSuccess, Context and RootCommand directly; the test expects
        // Context.Config.Name to be Shop for a TempDir() project.
        File.WriteAllText(Path.Combine(root, "nx.csx"), """
            var hello = new Command("hello", "Says hello");
            hello.SetHandler(() => LogSuccess($"Hello from nx.csx! {Context!.Config.Name}"));
            RootCommand!.AddCommand(hello);
            """);
        Assert.Contains("Hello from nx.csx! Shop", Run(root, "hello").Output);
        Assert.Contains("  hello ", Run(root, "--help").Output);

        // One script does not parse and one parses but fails to type-check. Both must give the
        // load-failure message while built-in commands such as init stay listed.
        foreach (var script in new[] { "this is not C#", "int[] numbers = \"s\";" })
        {
            File.WriteAllText(Path.Combine(root, "nx.csx"), script);
            var broken = Run(root, "--help");
            Assert.Contains("加载项目脚本失败", broken.Output);
            Assert.Contains("  init ", broken.Output);
        }
    }

    [Fact]
    public void Bash_launcher_runs_a_source_checkout()
    {
        var workspace = TempDir(null);
        // The CLI and publish sources are copied into nextui/src/NextUI.Cli and NextUI.Publish/src
        // beside the app, without bin or obj.
        CopyTree(Path.Combine(RepoRoot, "Nx/src/Nx"), Path.Combine(workspace, "nextui/src/NextUI.Cli"));
        CopyTree(Path.Combine(RepoRoot, "NextUI.Publish/src"), Path.Combine(workspace, "NextUI.Publish/src"));
        var app = Path.Combine(workspace, "MyApp");
        Write(app, "MyApp.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\" />");
        Assert.Equal(0, Run(app, "init").ExitCode);
        File.WriteAllText(Path.Combine(app, "nx.csx"), "LogInfo(\"script loaded\");");

        var startInfo = new ProcessStartInfo(Path.Combine(app, "nx"), "--version")
        {
            WorkingDirectory = app, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        var first = Exec(startInfo);
        // The first run may print build output before the version, so only the last line is
        // checked, with any + suffix dropped.
        Assert.Equal("1.4.0", first.Output.Trim().Split('\n')[^1].Split('+')[0]);
        // Once built, dotnet run prints nothing of its own, so the version is the first line.
        var result = Exec(startInfo);
        Assert.True(result.Output.StartsWith("1.4.0"), result.Output + result.Error);
    }

    private static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(from, file);
            // A file is skipped if any path segment is bin or obj; the split on '/' relies on Unix
            // separators.
            if (relative.Split('/').Any(part => part is "bin" or "obj")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, relative))!);
            File.Copy(file, Path.Combine(to, relative));
        }
    }

    [Fact]
    public void Context_finds_the_nearest_nx_json_and_survives_a_broken_one()
    {
        var root = TempDir();
        var sub = Path.Combine(root, "a", "b");
        Directory.CreateDirectory(sub);
        // Two levels below the root, help still lists init.
        Assert.Contains("  init ", Run(sub, "--help").Output);
        File.WriteAllText(Path.Combine(root, "nx.json"), "{ broken");
        // A broken nx.json above the working directory must be reported on stderr without failing
        // help, while NxConfig.Load on it throws InvalidOperationException.
        var result = Run(sub, "--help");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("nx.json", result.Error);
        Assert.Throws<InvalidOperationException>(() => NxConfig.Load(root));
    }
}

/*
 * Builds the "watch" subcommand and starts the chosen run target under "dotnet watch run". Its
 * handler looks up the target in the configured run targets. MAUI projects are handed to
 * RunCommand.RunTarget as a plain run. Every other project goes to RunTarget, which loops: it
 * frees the target's port, builds the dotnet arguments and environment, and runs dotnet inside a
 * sidecar scope. The exit code then decides whether to stop or start again. Port killing, cleaning
 * and MAUI detection are all delegated to RunCommand.
 */
using System.CommandLine;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

/// <summary>
/// 'nx watch' command - watch for changes and hot reload
/// </summary>
public static class WatchCommand
{
    /// <summary>
    /// The handler binds its three values by position from targetArg, configOption and cleanOption,
    /// so the lambda parameters must stay in that order.
    /// </summary>
    public static Command Create(NxContext context)
    {
        var command = new Command("watch", "监视并自动重载运行示例项目");

        var targetArg = new Argument<string>(
            "target",
            getDefaultValue: () => "app",
            description: "监视目标 (从 nx.json runTargets 读取)");
        command.AddArgument(targetArg);

        var configOption = new Option<string>(
            new[] { "-c", "--configuration" },
            getDefaultValue: () => "Debug",
            description: "构建配置: Debug, Release");

        var cleanOption = new Option<bool>("--clean", "清理构建产物后再启动");

        command.AddOption(configOption);
        command.AddOption(cleanOption);

        command.SetHandler(async (target, configuration, clean) =>
        {
            await Task.CompletedTask;

            // The name is lower-cased before lookup, so "App" finds the "app" entry. An unknown
            // name prints an error and returns without running anything.
            if (!context.Config.RunTargets.TryGetValue(target.ToLower(), out var runTarget))
            {
                AnsiConsole.MarkupLine($"[red]错误: 未知监视目标 '{target.EscapeMarkup()}'[/]");
                return;
            }

            var fullProjectPath = Path.Combine(context.RootDirectory, runTarget.ProjectPath);
            
            // 如果是 MAUI 项目，退化为 nx run 并给出提示
            if (ShouldFallbackToRunForProject(fullProjectPath))
            {
                AnsiConsole.MarkupLine("[yellow]提示: MAUI 项目暂不支持 'watch' 模式，将退化为普通 'run' 模式。[/]");
                // 调用 run 模块
                RunCommand.RunTarget(context, target, runTarget, configuration, clean, false, false, null, null);
                return;
            }

            RunTarget(context, target, runTarget, configuration, clean, true);
        },
        targetArg,
        configOption,
        cleanOption);

        return command;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void RunTarget(NxContext context, string targetName, NxRunTarget runTarget, string config, bool clean, bool isWatch)
    {
        // Resolves the project file against the root directory and stops early if it is missing.
        // After that it loops, and each pass is one dotnet process.
        var projectPath = Path.Combine(context.RootDirectory, runTarget.ProjectPath);

        if (!File.Exists(projectPath))
        {
            AnsiConsole.MarkupLine($"[red]错误: 项目文件不存在 - {projectPath}[/]");
            return;
        }

        bool shouldRestart = true;
        while (shouldRestart)
        {
            // Any process on the target's port is killed before each start, so a restart does not
            // fail on a port still held by the previous run.
            if (runTarget.Port.HasValue)
            {
                var port = runTarget.Port.Value;
                AnsiConsole.MarkupLine($"[yellow]🛑 停止占用端口 {port} 的进程...[/]");
                KillProcessOnPort(context, port);
            }

            if (clean)
            {
                var projectDir = Path.GetDirectoryName(projectPath)!;
                AnsiConsole.MarkupLine($"[yellow]🧹 清理构建产物...[/]");
                CleanBuildArtifacts(projectDir);
                // Setting clean to false means the artifacts are cleaned only on the first pass,
                // not on automatic restarts.
                clean = false;
            }

            var dotnetArgs = new List<string>();
            if (isWatch)
            {
                dotnetArgs.Add("watch");
                dotnetArgs.Add("run");
            }
            else
            {
                dotnetArgs.Add("run");
            }
            // With isWatch, project "src/App/App.csproj" and config "Debug", the arguments become
            // "watch run --project <root>/src/App/App.csproj -c Debug", followed by the target's
            // own Args.
            dotnetArgs.AddRange(new[] { "--project", projectPath, "-c", config });
            dotnetArgs.AddRange(runTarget.Args);

            if (isWatch)
            {
                AnsiConsole.MarkupLine($"[blue]👀 正在以监视模式启动 {targetName}...[/]");
            }
            else
            {
                AnsiConsole.MarkupLine($"[blue]🚀 正在启动 {targetName}...[/]");
            }

            // On macOS, a background task that is not awaited opens the browser at the port after
            // five seconds, once per pass.
            if (runTarget.Port.HasValue && context.IsMac)
            {
                var port = runTarget.Port.Value;
                _ = Task.Run(async () =>
                {
                    await Task.Delay(5000);
                    Shell.Run("open", new[] { $"http://localhost:{port}/" }, throwOnError: true);
                });
            }

            // The target's variables are copied into a new dictionary, so the watch settings added
            // below never change the shared configuration.
            var envVars = runTarget.EnvironmentVariables.Count > 0 
                ? new Dictionary<string, string>(runTarget.EnvironmentVariables) 
                : new Dictionary<string, string>();
            
            if (isWatch)
            {
                envVars["DOTNET_WATCH_RESTART_ON_RUDE_EDIT"] = "1";
                envVars["DOTNET_WATCH_NON_INTERACTIVE"] = "1";
                envVars["DOTNET_WATCH_SUPPRESS_LAUNCH_BROWSER"] = "1";
            }

            ProcessResult result;
            // The sidecar lives only while dotnet runs. It is disposed before the exit code is
            // checked, so each restart gets a fresh one.
            using (RunSidecarHost.Start(context, targetName, runTarget))
            {
                result = Shell.Run("dotnet", dotnetArgs.ToArray(),
                    workingDirectory: context.RootDirectory,
                    throwOnError: false,
                    showOutput: true,
                    timeout: Shell.NoTimeout,
                    environmentVariables: envVars);
            }

            // Exit code 0 or 130 ends the loop. Any other code is treated as a failure.
            if (result.ExitCode == 0)
            {
                AnsiConsole.MarkupLine("[green]✅ 进程已正常退出。[/]");
                shouldRestart = false;
            }
            else if (result.ExitCode == 130)
            {
                AnsiConsole.MarkupLine("[yellow]ℹ️ 进程被用户中断 (SIGINT)。[/]");
                shouldRestart = false;
            }
            else
            {
                // In watch mode a failure always restarts after a two-second pause, without
                // asking. In plain run mode the user is asked, and the default answer is to
                // restart.
                if (isWatch)
                {
                    AnsiConsole.MarkupLine($"[red]❌ 监视器异常退出 (代码: {result.ExitCode})。[/]");
                    if (!string.IsNullOrWhiteSpace(result.Error))
                    {
                        AnsiConsole.MarkupLine($"[red]错误详情:[/]");
                        AnsiConsole.WriteLine(result.Error);
                    }
                    AnsiConsole.MarkupLine($"[yellow]🔄 触发自愈机制：正在尝试自动重新启动监视服务...[/]");
                    System.Threading.Thread.Sleep(2000); // 等待两秒防止死循环占用CPU
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]❌ 进程异常退出 (代码: {result.ExitCode})。[/]");
                    if (AnsiConsole.Confirm("[yellow]是否尝试重新启动项目?[/]", true))
                    {
                        shouldRestart = true;
                    }
                    else
                    {
                        shouldRestart = false;
                    }
                }
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void KillProcessOnPort(NxContext context, int port)
    {
        RunCommand.KillProcessOnPort(context, port);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void CleanBuildArtifacts(string projectDir)
    {
        RunCommand.CleanBuildArtifacts(projectDir);
    }

    /// <summary>
    /// Tells whether watch must fall back to a plain run; it does this by asking RunCommand whether
    /// the project is MAUI.
    /// </summary>
    internal static bool ShouldFallbackToRunForProject(string projectPath)
    {
        return RunCommand.IsMauiProject(projectPath);
    }
}

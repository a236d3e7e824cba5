/*
 * Implements `nx stop`, which stops one configured run target, or every configured target with
 * `--all`. A target is matched against the `RunTargets` config. Stopping combines several steps:
 * on macOS it stops launchd background jobs, it kills whatever listens on the target's port, and
 * for MAUI projects it kills the host process and `dotnet run`, or hands off to a Parallels VM. A
 * flag accumulated across these steps decides whether the target is reported as stopped or as not
 * running.
 */
using System.CommandLine;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

public static class StopCommand
{
    public static Command Create(NxContext context)
    {
        var command = new Command("stop", "停止正在运行的目标");

        // The default factory returns null, which makes the argument optional; a missing target is
        // handled in `RunStop` by an error plus the target list.
        var targetArgument = new Argument<string>("target", () => null!, "要停止的运行目标 (从 nx.json runTargets 读取)");
        command.AddArgument(targetArgument);

        var allOption = new Option<bool>(new[] { "-a", "--all" }, "停止所有已知的运行目标");
        var parallelsOption = new Option<bool>("--parallels", "通过 Parallels virtual machine 停止 Windows 平台目标");
        var vmOption = new Option<string?>("--vm", "Parallels virtual machine 名称，默认 windows-dev");
        command.AddOption(allOption);
        command.AddOption(parallelsOption);
        command.AddOption(vmOption);

        command.SetHandler((target, all, useParallels, vmName) =>
        {
            RunStop(context, target, all, useParallels, vmName);
        }, targetArgument, allOption, parallelsOption, vmOption);

        return command;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Stops running targets by killing processes / freeing ports — real process IO (PID parsing covered via RunCommand.ExtractListeningPidsForPort).")]
    private static void RunStop(NxContext context, string? target, bool all, bool useParallels, string? vmName)
    {
        // Parallels is forced either by `--parallels` or by any non-blank `--vm`, so `--vm win11`
        // alone is enough to route Windows targets through the VM.
        var windowsOptions = new NxWindowsRunInvocationOptions
        {
            ForceParallels = useParallels || !string.IsNullOrWhiteSpace(vmName),
            ParallelsVmName = vmName
        };

        // `--all` wins over a given target name; the name is ignored in that case.
        if (all)
        {
            StopAll(context, windowsOptions);
            return;
        }

        if (string.IsNullOrWhiteSpace(target))
        {
            AnsiConsole.MarkupLine("[red]错误: 请指定要停止的目标，或使用 --all 停止全部[/]");
            ListRunningTargets(context);
            return;
        }

        // The name is lowercased for lookup, so `Api` finds a key stored as `api`, while the
        // user's original spelling is kept for messages.
        if (!context.Config.RunTargets.TryGetValue(target.ToLower(), out var runTarget))
        {
            AnsiConsole.MarkupLine($"[red]错误: 未知运行目标 '{target}'[/]");
            ListRunningTargets(context);
            return;
        }

        StopTarget(context, target, runTarget, windowsOptions);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Kills processes / frees ports for a run target — real process IO.")]
    private static void StopTarget(NxContext context, string targetName, NxRunTarget runTarget, NxWindowsRunInvocationOptions? windowsOptions = null)
    {
        var projectDir = Path.Combine(context.RootDirectory, runTarget.ProjectPath);
        var isMaui = RunCommand.IsMauiProject(projectDir);
        var stoppedSomething = false;

        // On macOS, launchd jobs for the project are stopped first, and any count above zero marks
        // the target as stopped.
        if (context.IsMac && Shell.StopLaunchdBackgroundJobsForProject(projectDir) > 0)
        {
            stoppedSomething = true;
        }

        // The port is killed only after `IsPortInUse` confirms a listener, so an idle port does
        // not count as something stopped.
        if (runTarget.Port.HasValue)
        {
            var port = runTarget.Port.Value;
            if (IsPortInUse(context, port))
            {
                AnsiConsole.MarkupLine($"[yellow]🛑 停止 {targetName} (端口 {port})...[/]");
                RunCommand.KillProcessOnPort(context, port);
                stoppedSomething = true;
            }
        }

        if (isMaui)
        {
            var (platform, _) = RunCommand.ResolveMauiLaunchTarget(context, runTarget);
            var processName = Path.GetFileNameWithoutExtension(projectDir);

            // When delegated to the VM, the method returns at once and always prints success,
            // skipping the final stoppedSomething check.
            if (WindowsVmRunProxy.ShouldDelegate(context, runTarget, platform, windowsOptions))
            {
                WindowsVmRunProxy.StopInParallelsVm(context, targetName, runTarget, windowsOptions);
                AnsiConsole.MarkupLine($"[green]✅ {targetName} 已停止[/]");
                return;
            }

            // This early return also skips the final status line, even if the launchd or port
            // steps above already stopped something.
            if (RunCommand.IsWindowsMauiTarget(platform) && !context.IsWindows)
            {
                AnsiConsole.MarkupLine($"[yellow]⚠️ 当前主机无法直接停止 Windows MAUI 目标；请在 Windows 上执行，或加 `--parallels` / `--vm <name>`。[/]");
                return;
            }

            if (RunCommand.ShouldKillHostMauiProcess(platform))
            {
                AnsiConsole.MarkupLine($"[yellow]🛑 停止 {targetName} ({processName})...[/]");
                RunCommand.KillProcessByName(context, processName, platform);
                stoppedSomething = true;
            }

            // This call always sets the flag, so a MAUI target is always reported as stopped
            // whether or not anything was running.
            RunCommand.KillDotnetRunForProject(context, projectDir, platform);
            stoppedSomething = true;
        }

        // Fallback for targets with neither a port nor MAUI. Because it always counts as stopped,
        // "未在运行" can only be printed for non-MAUI port targets with no listener and no launchd
        // jobs.
        if (!runTarget.Port.HasValue && !isMaui)
        {
            AnsiConsole.MarkupLine($"[yellow]🛑 停止 {targetName}...[/]");
            RunCommand.KillDotnetRunForProject(context, projectDir, null);
            stoppedSomething = true;
        }

        if (stoppedSomething)
        {
            AnsiConsole.MarkupLine($"[green]✅ {targetName} 已停止[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[grey]{targetName} 未在运行[/]");
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Stops every configured run target — real process IO.")]
    private static void StopAll(NxContext context, NxWindowsRunInvocationOptions? windowsOptions = null)
    {
        // Targets are stopped one after another in dictionary order, all sharing the same
        // Windows/Parallels options.
        if (context.Config.RunTargets.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]没有配置任何运行目标。[/]");
            return;
        }

        AnsiConsole.MarkupLine($"[blue]停止所有运行目标...[/]");
        foreach (var (name, target) in context.Config.RunTargets)
        {
            StopTarget(context, name, target, windowsOptions);
        }
    }

    /// <summary>
    /// Prints every configured target with its port, without checking whether any of them is
    /// actually running; it prints nothing when none are configured.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Renders the run-target list to the console (reached only from the stop orchestration).")]
    private static void ListRunningTargets(NxContext context)
    {
        if (context.Config.RunTargets.Count == 0)
        {
            return;
        }

        AnsiConsole.MarkupLine("\n[blue]可用的运行目标:[/]");
        foreach (var (name, target) in context.Config.RunTargets)
        {
            var portInfo = target.Port.HasValue ? $" (端口: {target.Port})" : "";
            AnsiConsole.MarkupLine($"  [green]{name}[/]{portInfo}");
        }
        AnsiConsole.MarkupLine("\n[grey]用法: nx stop <target> 或 nx stop --all[/]");
    }

    /// <summary>
    /// On macOS the absolute `/usr/sbin/lsof` path is used, while Linux relies on `lsof` being on
    /// PATH. With `-t` lsof prints only PIDs, so any non-blank output means a listener exists. On
    /// Windows, `netstat` output filtered to LISTENING lines is parsed for the port. Timeouts,
    /// exceptions and other platforms all yield false.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Runs lsof/netstat to detect a listening port — real process IO (PID parsing covered via RunCommand.ExtractListeningPidsForPort).")]
    private static bool IsPortInUse(NxContext context, int port)
    {
        try
        {
            if (context.IsMac || context.IsLinux)
            {
                var lsofPath = context.IsMac ? "/usr/sbin/lsof" : "lsof";
                var result = Shell.Run(lsofPath, new[] { "-nP", $"-iTCP:{port}", "-sTCP:LISTEN", "-t" }, null, true, false, TimeSpan.FromSeconds(3));
                return !string.IsNullOrWhiteSpace(result.Output);
            }

            if (context.IsWindows)
            {
                var result = Shell.Run("cmd", new[] { "/c", "netstat -ano | findstr LISTENING" }, null, true, false, TimeSpan.FromSeconds(5));
                return RunCommand.ExtractListeningPidsForPort(result.Output, port).Count > 0;
            }
        }
        catch
        {
        }

        return false;
    }
}

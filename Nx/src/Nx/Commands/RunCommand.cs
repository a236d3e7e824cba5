using System.Text.RegularExpressions;
using System.Xml.Linq;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

/// <summary>
/// Starting and ending run targets: the members that watch and stop share. Processes are found by
/// listening port, by process name (MAUI) and by dotnet command line; nothing keeps pid files.
/// </summary>
internal static class RunCommand
{
    /// <summary>
    /// A missing project file counts as non-MAUI instead of throwing, so callers can pass paths
    /// they have not checked.
    /// </summary>
    public static bool IsMauiProject(string projectPath)
    {
        if (!File.Exists(projectPath)) return false;
        try
        {
            // Any UseMaui element anywhere in the file counts. It is matched by local name, so
            // namespaced MSBuild elements match too, and " True " qualifies after trimming.
            // Malformed XML gives false.
            return XDocument.Load(projectPath).Descendants()
                .Any(e => e.Name.LocalName == "UseMaui" && string.Equals(e.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <summary>Kills whatever listens on the port and waits (up to about 5 s) until the port is free.</summary>
    public static void KillProcessOnPort(NxContext context, int port)
    {
        if (context.IsWindows)
        {
            // findstr keeps only LISTENING rows, and the parser then matches the port. The Windows
            // branch returns right after taskkill, without the wait loop used below.
            var netstat = Shell.Run("cmd", ["/c", "netstat -ano | findstr LISTENING"], null, true, false, TimeSpan.FromSeconds(5));
            foreach (var pid in ExtractListeningPidsForPort(netstat.Output, port))
            {
                // /T ends the whole process tree, so a dotnet host and the server it started go
                // together.
                Shell.Run("taskkill", ["/PID", pid.ToString(), "/T", "/F"], silent: true, timeout: TimeSpan.FromSeconds(10));
            }
            return;
        }

        var pids = ListeningPids(context, port);
        if (pids.Count == 0) return;
        foreach (var pid in pids)
        {
            Shell.Run("kill", ["-9", pid.ToString()], silent: true, timeout: TimeSpan.FromSeconds(5));
        }
        // Polls at most 25 times, 200 ms apart, which is about 5 s. If the port is still held
        // after that, the method returns without an error.
        for (var i = 0; i < 25 && ListeningPids(context, port).Count > 0; i++) Thread.Sleep(200);
    }

    private static List<int> ListeningPids(NxContext context, int port)
    {
        // On macOS the absolute lsof path is used when it exists; otherwise lsof is resolved from
        // PATH.
        var lsof = context.IsMac && File.Exists("/usr/sbin/lsof") ? "/usr/sbin/lsof" : "lsof";
        var result = Shell.Run(lsof, ["-nP", $"-iTCP:{port}", "-sTCP:LISTEN", "-t"], null, true, false, TimeSpan.FromSeconds(3));
        // With -t, lsof prints one pid per line. Lines that are not numbers become 0 and are
        // dropped, and repeated pids are kept once.
        return result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => int.TryParse(line.Trim(), out var pid) ? pid : 0)
            .Where(pid => pid > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>PIDs of the LISTENING rows of `netstat -ano` whose local address ends in exactly :port.</summary>
    public static IReadOnlyList<int> ExtractListeningPidsForPort(string netstatOutput, int port)
    {
        var pids = new List<int>();
        foreach (var line in netstatOutput.Split('\n'))
        {
            // A null separator array splits on any whitespace, so runs of spaces and a trailing \r
            // disappear.
            var columns = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A row needs five columns (proto, local, foreign, state, pid), so header and blank
            // lines are skipped.
            if (columns.Length < 5 || !columns.Contains("LISTENING", StringComparer.OrdinalIgnoreCase)) continue;
            // The colon keeps port 80 from matching :8080. IPv6 rows such as [::]:5000 still end
            // in :5000.
            if (!columns[1].EndsWith($":{port}", StringComparison.Ordinal)) continue;
            // The pid is the last column. A process listed on both IPv4 and IPv6 is added once.
            if (int.TryParse(columns[^1], out var pid) && !pids.Contains(pid)) pids.Add(pid);
        }
        return pids;
    }

    /// <summary>
    /// The MAUI platform (nx.json, else the host default) and the target framework for it: the
    /// project's first TFM naming the platform, else net10.0-&lt;platform&gt;.
    /// </summary>
    public static (string Platform, string Framework) ResolveMauiLaunchTarget(NxContext context, NxRunTarget runTarget)
    {
        // A configured platform is lowercased so it matches the TFM suffix and later comparisons.
        var platform = !string.IsNullOrWhiteSpace(runTarget.Platform)
            ? runTarget.Platform.Trim().ToLowerInvariant()
            : context.IsWindows ? "windows" : context.IsMac ? "maccatalyst" : "android";
        var projectPath = Path.Combine(context.RootDirectory, runTarget.ProjectPath);
        var framework = $"net10.0-{platform}";
        if (File.Exists(projectPath))
        {
            try
            {
                var frameworks = XDocument.Load(projectPath).Descendants()
                    .Where(e => e.Name.LocalName is "TargetFramework" or "TargetFrameworks")
                    .SelectMany(e => e.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                // Example: for platform "ios" and "net10.0-android;net10.0-ios", the result is
                // net10.0-ios. This is a substring test, so the first TFM containing "-ios" wins.
                // Unreadable XML keeps the net10.0-<platform> default.
                framework = frameworks.FirstOrDefault(tfm => tfm.Contains($"-{platform}", StringComparison.OrdinalIgnoreCase)) ?? framework;
            }
            catch (System.Xml.XmlException)
            {
            }
        }
        return (platform, framework);
    }

    public static bool IsWindowsMauiTarget(string platform) => string.Equals(platform, "windows", StringComparison.OrdinalIgnoreCase);

    /// <summary>Desktop heads run as a host process that can be ended by name; phones and emulators can't.</summary>
    public static bool ShouldKillHostMauiProcess(string platform) =>
        platform.Equals("windows", StringComparison.OrdinalIgnoreCase) || platform.Equals("maccatalyst", StringComparison.OrdinalIgnoreCase);

    public static void KillProcessByName(NxContext context, string processName, string platform)
    {
        if (context.IsWindows) Shell.Run("taskkill", ["/IM", processName + ".exe", "/F"], silent: true, timeout: TimeSpan.FromSeconds(10));
        else Shell.Run("pkill", ["-x", processName], silent: true, timeout: TimeSpan.FromSeconds(10));
    }

    /// <summary>Ends dotnet run/watch/build processes whose command line names the project (and the platform, when given).</summary>
    public static void KillDotnetRunForProject(NxContext context, string projectPath, string? platform)
    {
        if (context.IsWindows)
        {
            // Single quotes are doubled for the WQL string literal, and backslashes are doubled
            // because WQL strings treat the backslash as an escape.
            var filter = $"Name='dotnet.exe' and CommandLine like '%{projectPath.Replace("'", "''").Replace("\\", "\\\\")}%'";
            var query = Shell.Run("powershell", ["-NoProfile", "-Command", $"Get-CimInstance Win32_Process -Filter \"{filter}\" | ForEach-Object {{ $_.ProcessId }}"],
                silent: true, timeout: TimeSpan.FromSeconds(20));
            foreach (var pid in query.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The current process is skipped so that nx never ends itself when its own command
                // line holds the project path.
                if (int.TryParse(pid, out var id) && id != Environment.ProcessId)
                    Shell.Run("taskkill", ["/PID", pid, "/T", "/F"], silent: true, timeout: TimeSpan.FromSeconds(10));
            }
            return;
        }

        var pattern = $"dotnet.*(run|watch|build).*{Regex.Escape(projectPath)}" + (string.IsNullOrEmpty(platform) ? "" : $".*-{Regex.Escape(platform)}");
        var found = Shell.Run("pgrep", ["-f", pattern], silent: true, timeout: TimeSpan.FromSeconds(5));
        foreach (var pid in found.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(pid, out var id) && id != Environment.ProcessId)
                Shell.Run("kill", [pid], silent: true, timeout: TimeSpan.FromSeconds(5));
        }
    }

    public static void CleanBuildArtifacts(string projectDir)
    {
        foreach (var dir in new[] { "bin", "obj" }.Select(name => Path.Combine(projectDir, name)))
        {
            try
            {
                // IO and access errors become warnings, and the other folder is still tried. Other
                // exceptions propagate.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AnsiConsole.MarkupLine($"[yellow]⚠️ 无法删除 {Markup.Escape(dir)}: {Markup.Escape(ex.Message)}[/]");
            }
        }
    }

    /// <summary>
    /// Runs a target in the foreground: MAUI projects through `dotnet build -t:Run` for their
    /// platform, others through `dotnet run`. Background runs are not supported.
    /// </summary>
    public static void RunTarget(NxContext context, string targetName, NxRunTarget runTarget, string configuration, bool clean, bool background, bool noBuild,
        string? framework, NxWindowsRunInvocationOptions? windowsOptions)
    {
        var projectPath = Path.Combine(context.RootDirectory, runTarget.ProjectPath);
        if (!File.Exists(projectPath))
        {
            AnsiConsole.MarkupLine($"[red]错误: 未找到项目文件 {Markup.Escape(projectPath)}[/]");
            return;
        }
        if (clean) CleanBuildArtifacts(Path.GetDirectoryName(projectPath)!);

        string[] arguments;
        if (IsMauiProject(projectPath))
        {
            var (platform, tfm) = ResolveMauiLaunchTarget(context, runTarget);
            // A Windows MAUI head can't run on other hosts, so the command stops with a warning
            // instead of a failing build.
            if (IsWindowsMauiTarget(platform) && !context.IsWindows)
            {
                AnsiConsole.MarkupLine($"[yellow]⚠️ 当前主机无法直接运行 Windows MAUI 目标 {Markup.Escape(targetName)}；请在 Windows 上执行。[/]");
                return;
            }
            // An explicit framework overrides the resolved TFM. The resolved platform still drives
            // the host check above.
            arguments = ["build", projectPath, "-t:Run", "-c", configuration, "-f", framework ?? tfm];
        }
        else
        {
            // --no-build applies only to dotnet run. The target's own Args come last, after
            // dotnet's options.
            arguments = ["run", "--project", projectPath, "-c", configuration, .. noBuild ? new[] { "--no-build" } : [], .. runTarget.Args];
        }

        // With no timeout, this blocks until the app exits.
        Shell.Run("dotnet", arguments, workingDirectory: context.RootDirectory, showOutput: true, timeout: Shell.NoTimeout,
            environmentVariables: runTarget.EnvironmentVariables);
    }
}

/*
 * Wraps System.Diagnostics.Process so commands can start a program, wait within a time limit and
 * get back its exit code, stdout and stderr as a ProcessResult. Run builds the start info and,
 * unless the child uses the console, wires line handlers that both buffer and echo output. It then
 * starts the process, waits, and hands the result to Finish, which may print a one-line notice or
 * throw. Dotnet and the launchd cleanup are built on Run; FindOnPath only searches PATH folders
 * and starts nothing.
 */
using System.Diagnostics;
using Spectre.Console;

namespace Nx.Engine;

/// <summary>
/// Output and Error stay empty under showOutput, since nothing is captured; after a failed start,
/// Error holds the exception message.
/// </summary>
public sealed record ProcessResult(int ExitCode, string Output, string Error);

/// <summary>Runs external programs for every command.</summary>
public static class Shell
{
    /// <summary>
    /// Passing this waits with no limit.
    /// </summary>
    public static readonly TimeSpan NoTimeout = Timeout.InfiniteTimeSpan;

    /// <summary>
    /// Used whenever the caller passes no timeout.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Runs a program and waits for it. Unless showOutput, stdin is closed and stdout/stderr are
    /// captured (and echoed live unless silent); with showOutput the child uses the console.
    /// quietFailure only suppresses the one-line failure notice. A timeout kills the process tree
    /// (exit -1); a program that cannot start gives exit 127.
    /// </summary>
    public static ProcessResult Run(string fileName, string[] arguments, string? workingDirectory = null, bool silent = false,
        bool quietFailure = false, TimeSpan? timeout = null, IDictionary<string, string>? environmentVariables = null,
        bool showOutput = false, bool throwOnError = false, bool printCommand = false)
    {
        if (printCommand)
        {
            // The echo joins arguments with spaces without quoting; it is display only, because
            // the real arguments go through ArgumentList.
            AnsiConsole.MarkupLine($"[grey]> {Markup.Escape(fileName)} {Markup.Escape(string.Join(" ", arguments))}[/]");
        }

        // UseShellExecute must be false for redirection and for the Environment entries to apply.
        var startInfo = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory ?? Directory.GetCurrentDirectory(),
            UseShellExecute = false,
            RedirectStandardInput = !showOutput,
            RedirectStandardOutput = !showOutput,
            RedirectStandardError = !showOutput
        };
        // Each argument is passed as its own item, so spaces inside an argument need no quoting.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        if (environmentVariables != null)
        {
            // Adds to or replaces entries in the environment the child inherits.
            foreach (var (key, value) in environmentVariables) startInfo.Environment[key] = value;
        }

        var output = new System.Text.StringBuilder();
        var error = new System.Text.StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        if (!showOutput)
        {
            // The handlers run on other threads, so both buffers are locked; a null Data marks the
            // end of that stream.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (output) output.AppendLine(e.Data);
                if (!silent) Console.Out.WriteLine(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (error) error.AppendLine(e.Data);
                if (!silent) Console.Error.WriteLine(e.Data);
            };
        }

        int exitCode;
        try
        {
            // Start throws when the program cannot be started; that case gives exit 127 with the
            // message as Error.
            process.Start();
        }
        catch (Exception ex)
        {
            return Finish(fileName, new ProcessResult(127, "", ex.Message), silent, quietFailure, throwOnError);
        }

        if (!showOutput)
        {
            // With stdin closed, a child that reads input sees end of input instead of waiting.
            process.StandardInput.Close();
            // Asynchronous reading can only begin after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        var limit = timeout ?? DefaultTimeout;
        // WaitForExit(TimeSpan) with an infinite span is avoided; Timeout.Infinite waits without
        // limit.
        var exited = limit == NoTimeout ? process.WaitForExit(Timeout.Infinite) : process.WaitForExit(limit);
        if (!exited)
        {
            // The process can exit between the wait and the kill, which makes Kill throw
            // InvalidOperationException; that case is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            process.WaitForExit();
            // For example, a 30-minute default adds "dotnet timed out after 00:30:00." to Error,
            // and the exit code becomes -1.
            lock (error) error.AppendLine($"{fileName} timed out after {limit}.");
            exitCode = -1;
        }
        else
        {
            // The parameterless wait also drains the asynchronous output readers.
            process.WaitForExit();
            exitCode = process.ExitCode;
        }

        string outText, errText;
        // The locks pair with the handler locks, so the text read here includes every appended
        // line.
        lock (output) outText = output.ToString();
        lock (error) errText = error.ToString();
        return Finish(fileName, new ProcessResult(exitCode, outText, errText), silent, quietFailure, throwOnError);
    }

    private static ProcessResult Finish(string fileName, ProcessResult result, bool silent, bool quietFailure, bool throwOnError)
    {
        // The notice depends on silent and quietFailure, but throwing depends on throwOnError
        // alone, so a silent run can still throw.
        if (result.ExitCode != 0 && !silent && !quietFailure)
        {
            AnsiConsole.MarkupLine($"[grey]{Markup.Escape(fileName)} exited with code {result.ExitCode}[/]");
        }
        if (throwOnError && result.ExitCode != 0)
        {
            throw new InvalidOperationException($"{fileName} failed with exit code {result.ExitCode}.");
        }
        return result;
    }

    /// <summary>The full path of a program found in a PATH folder (on Windows also with the PATHEXT endings); null when absent.</summary>
    public static string? FindOnPath(string command)
    {
        // On Windows the list starts with "", so a name given with its ending is tried first; for
        // "dotnet" with PATHEXT ".EXE;.CMD", each folder tries dotnet, dotnet.EXE, then
        // dotnet.CMD.
        var extensions = OperatingSystem.IsWindows()
            ? ["", .. (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';', StringSplitOptions.RemoveEmptyEntries)]
            : new[] { "" };
        // Folders are the outer loop, so an earlier PATH folder wins over a better ending in a
        // later one.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in extensions)
            {
                var candidate = Path.Combine(dir, command + extension);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Without silent, dotnet writes to the console directly and nothing is captured; with silent,
    /// output is captured and not echoed. It has no time limit and gives true only for exit 0.
    /// </summary>
    public static bool Dotnet(string[] arguments, string? workingDirectory = null, bool silent = false)
        => Run("dotnet", arguments, workingDirectory, silent: silent, showOutput: !silent, timeout: NoTimeout).ExitCode == 0;

    /// <summary>
    /// macOS only: removes the launchd jobs that nx started for a project (labels
    /// "nx.&lt;project&gt;.&lt;target&gt;", lower case) and returns how many were removed; 0 elsewhere.
    /// </summary>
    public static int StopLaunchdBackgroundJobsForProject(string projectPath)
    {
        if (!OperatingSystem.IsMacOS()) return 0;
        var project = Path.GetFileNameWithoutExtension(projectPath).ToLowerInvariant();
        // A failed or timed-out listing counts as nothing removed.
        var list = Run("launchctl", ["list"], silent: true, timeout: TimeSpan.FromSeconds(10));
        if (list.ExitCode != 0) return 0;
        var removed = 0;
        foreach (var line in list.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var columns = line.Split('\t');
            // launchctl list separates columns with tabs and puts the label last; its header row
            // ends in "Label", which fails the "nx." test and is skipped.
            var label = columns[^1].Trim();
            // For a project "App.csproj", "app" is matched as a substring, so a label such as
            // "nx.app.run" qualifies.
            if (!label.StartsWith("nx.", StringComparison.Ordinal) || !label.Contains(project, StringComparison.Ordinal)) continue;
            // Only removals that exit with 0 are counted.
            if (Run("launchctl", ["remove", label], silent: true, timeout: TimeSpan.FromSeconds(10)).ExitCode == 0) removed++;
        }
        return removed;
    }
}

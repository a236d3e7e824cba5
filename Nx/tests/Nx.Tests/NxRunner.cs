/*
 * Helpers shared by the tool tests, with NxResult for matching the output. Run starts the built
 * tool as a child process through dotnet with color turned off. Exec collects its output and exit
 * code, with a timeout. TempDir and Write build fixture folders under the system temp path, and
 * FreePort picks a loopback port for the watch test.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Nx.Tests;

/// <summary>Runs the built nx (this test project's copy of nx.dll) as a user would, in a given folder.</summary>
public static class NxRunner
{
    /// <summary>
    /// Computed once when the class is first used, and shared by every test.
    /// </summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    private static string FindRepoRoot()
    {
        // Starts at the test binary folder and walks up to the first parent that holds
        // NextUI.Workspace.sln. If none is found, it throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "NextUI.Workspace.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }

    public static NxResult Run(string workingDirectory, params string[] args) => Run(workingDirectory, null, args);

    public static NxResult Run(string workingDirectory, IDictionary<string, string>? environment, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false
        };
        // Arguments go through ArgumentList, so values containing spaces or brackets are passed
        // without shell quoting.
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "nx.dll"));
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        // NO_COLOR is set before the caller's entries, so a caller's environment can still
        // override it.
        startInfo.Environment["NO_COLOR"] = "1";
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) startInfo.Environment[key] = value;
        return Exec(startInfo);
    }

    public static NxResult Exec(ProcessStartInfo startInfo, int timeoutSeconds = 600)
    {
        using var process = Process.Start(startInfo)!;
        // Closing stdin means any prompt from the child reads end of input instead of waiting.
        process.StandardInput.Close();
        // Both streams are read asynchronously before waiting, so a child that fills one pipe
        // cannot block while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // The timeout is in seconds, and the default of 600 gives ten minutes.
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            // Kill(true) also ends child processes, such as builds started by the tool.
            process.Kill(true);
            throw new TimeoutException($"{startInfo.FileName} {string.Join(" ", startInfo.ArgumentList)} timed out");
        }
        process.WaitForExit();
        return new NxResult(process.ExitCode, output.Result, error.Result);
    }

    /// <summary>A loopback port that nothing listens on right now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. The port is read and then released,
        // so the caller can bind it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempDir(string? nxJson = "{\"name\":\"Shop\"}")
    {
        // Each call makes a new folder named from the first 10 hex characters of a GUID under
        // temp/nx-tests.
        var dir = Path.Combine(Path.GetTempPath(), "nx-tests", Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(dir);
        // By default a minimal nx.json naming the project Shop is written. Passing null leaves the
        // folder empty.
        if (nxJson != null) File.WriteAllText(Path.Combine(dir, "nx.json"), nxJson);
        return dir;
    }

    public static void Write(string root, string relativePath, string content)
    {
        var path = Path.Combine(root, relativePath);
        // Creates missing parent folders, so deep relative paths like Pages/[slug]/Item.razor can
        // be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }
}

/// <summary>
/// Holds the exit code and the full standard output and error text of one finished process.
/// </summary>
public sealed record NxResult(int ExitCode, string Output, string Error)
{
    /// <summary>The output with Spectre's line wrapping undone, for matching long lines.</summary>
    public string Text => Regex.Replace(Regex.Replace(Output, @"\x1b\[[0-9;]*m", ""), @"\s+", " ");

    /// <summary>
    /// The needle is normalised the same way as Text. For example, "1 个错误,\n 7" and "1 个错误, 7" both
    /// become the same single-spaced string.
    /// </summary>
    public bool Has(string text) => Text.Contains(Regex.Replace(text, @"\s+", " "));
}

/*
 * Runs an AI command-line program as a child process in the project root, with the prompt as its
 * last argument, and maps its exit code and output streams to an AiResponse. The program's full
 * path is looked up on PATH once, on first use, and that cached result decides availability for
 * the provider's lifetime.
 */
using Nx.Engine;

namespace Nx.AI;

/// <summary>An AI command-line tool on PATH (codex, claude, gemini) that takes the prompt as its last argument.</summary>
internal sealed class CliAiProvider : AiProviderBase
{
    private readonly NxContext _context;
    private readonly string _command;
    private readonly string[] _argumentsBeforePrompt;
    private readonly Lazy<string?> _path;

    public CliAiProvider(NxContext context, string name, string command, string[] argumentsBeforePrompt)
    {
        _context = context;
        Name = name;
        _command = command;
        _argumentsBeforePrompt = argumentsBeforePrompt;
        _path = new Lazy<string?>(() => Shell.FindOnPath(command));
    }

    public override string Name { get; }
    public override bool IsAvailable => _path.Value != null;
    public override string? UnavailableReason => IsAvailable ? null : $"'{_command}' not found on PATH";

    /// <summary>
    /// The blocking process run is moved onto the thread pool. Exit code -1 is read as the
    /// ten-minute timeout; other failures report stderr, else stdout, else the exit code.
    /// </summary>
    protected override Task<AiResponse> CompleteAsync(string prompt) => Task.Run(() =>
    {
        var result = Shell.Run(_path.Value!, [.. _argumentsBeforePrompt, prompt], _context.RootDirectory, silent: true, timeout: TimeSpan.FromMinutes(10));
        if (result.ExitCode == 0) return AiResponse.Ok(result.Output.Trim());
        if (result.ExitCode == -1) return AiResponse.Fail($"{Name} timed out");
        var message = !string.IsNullOrWhiteSpace(result.Error) ? result.Error.Trim()
            : !string.IsNullOrWhiteSpace(result.Output) ? result.Output.Trim()
            : $"{Name} exited with code {result.ExitCode}";
        return AiResponse.Fail(message);
    });
}

using Nx.Engine;

namespace Nx.AI;

/// <summary>The AI providers in priority order: the host CLIs first, then the Claude API.</summary>
public class AiProviderFactory
{
    private readonly List<(IAiProvider Provider, int Priority)> _providers;

    public AiProviderFactory(NxContext context)
    {
        _providers =
        [
            (new CliAiProvider(context, "codex", "codex", ["exec"]), 1),
            (new CliAiProvider(context, "claude", "claude", ["-p"]), 2),
            (new CliAiProvider(context, "gemini", "gemini", ["-p"]), 3),
            (new ClaudeApiProvider(), 4)
        ];
    }

    /// <summary>The provider of that name (ignoring case), available or not; null when unknown.</summary>
    public IAiProvider? GetProvider(string name) =>
        _providers.Select(p => p.Provider).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The first available provider by priority; null when none is.</summary>
    public IAiProvider? GetProvider() =>
        _providers.OrderBy(p => p.Priority).Select(p => p.Provider).FirstOrDefault(p => p.IsAvailable);

    public IEnumerable<(string Name, int Priority, bool Available, string? UnavailableReason)> ListProviders() =>
        _providers.OrderBy(p => p.Priority).Select(p => (p.Provider.Name, p.Priority, p.Provider.IsAvailable, p.Provider.UnavailableReason));
}

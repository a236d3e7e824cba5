namespace Nx.AI;

/// <summary>An AI service that nx ai hands code to.</summary>
public interface IAiProvider
{
    string Name { get; }
    bool IsAvailable { get; }
    /// <summary>Why the provider can't be used; null when it is available.</summary>
    string? UnavailableReason { get; }
    Task<AiResponse> AnalyzeAsync(string prompt, string code);
    Task<AiResponse> ExplainAsync(string code);
    Task<AiResponse> ReviewAsync(string code, string? context);
    Task<AiResponse> FixAsync(string issue, string code);
}

namespace Nx.AI;

/// <summary>
/// AI response result
/// </summary>
public record AiResponse
{
    /// <summary>
    /// Whether the request succeeded
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// The AI-generated content (if successful)
    /// </summary>
    public string Content { get; init; } = "";

    /// <summary>
    /// Error message (if failed)
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Token usage (if available)
    /// </summary>
    public int TokensUsed { get; init; }

    /// <summary>
    /// Create a successful response
    /// </summary>
    public static AiResponse Ok(string content, int tokens = 0) =>
        new() { Success = true, Content = content, TokensUsed = tokens };

    /// <summary>
    /// Create a failed response
    /// </summary>
    public static AiResponse Fail(string error) =>
        new() { Success = false, Error = error };
}

/*
 * Every request becomes one prompt string passed to CompleteAsync, which each provider implements
 * to reach its service. The four request methods differ only in the instruction placed ahead of
 * the code.
 */
namespace Nx.AI;

/// <summary>Builds one prompt per request (instruction first, then the code in a fence) and sends it.</summary>
internal abstract class AiProviderBase : IAiProvider
{
    public abstract string Name { get; }
    public abstract bool IsAvailable { get; }
    public abstract string? UnavailableReason { get; }

    protected abstract Task<AiResponse> CompleteAsync(string prompt);

    public Task<AiResponse> AnalyzeAsync(string prompt, string code) => CompleteAsync(BuildPrompt(prompt, code));

    public Task<AiResponse> ExplainAsync(string code) => CompleteAsync(BuildPrompt("Explain what this code does.", code));

    public Task<AiResponse> ReviewAsync(string code, string? context) => CompleteAsync(BuildPrompt(
        "Review this code for bugs, risks and readability." + (string.IsNullOrWhiteSpace(context) ? "" : $"\nContext: {context}"), code));

    public Task<AiResponse> FixAsync(string issue, string code) => CompleteAsync(BuildPrompt(
        $"Fix this issue in the code: {issue}\nReturn the corrected code in one fenced code block, then a short explanation.", code));

    /// <summary>
    /// The code has trailing whitespace trimmed and goes in a plain fence after the instruction and
    /// the Markdown request. For example, "Explain what this code does." with code "x = 1\n\n"
    /// yields that line, "Answer in Markdown.", a blank line, then x = 1 between fences.
    /// </summary>
    internal static string BuildPrompt(string instruction, string code) =>
        $"{instruction}\nAnswer in Markdown.\n\n```\n{code.TrimEnd()}\n```\n";
}

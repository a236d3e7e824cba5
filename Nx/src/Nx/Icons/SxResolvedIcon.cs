/*
 * The outcome of resolving one icon: its provider and style, whether it is missing or used a
 * fallback, and an optional diagnostic.
 */
namespace Nx.Icons;

public sealed record SxResolvedIcon
{
    public SxIconRenderer Renderer { get; init; }
    public string ProviderId { get; init; } = "";
    public string? StyleId { get; init; }
    public string Name { get; init; } = "";
    public bool IsMissing { get; init; }
    public bool UsedFallback { get; init; }
    public string? Diagnostic { get; init; }
}

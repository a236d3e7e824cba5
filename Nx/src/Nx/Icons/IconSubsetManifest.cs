/*
 * Describes the subset manifest: the chosen provider and style, the icon names kept and, when
 * custom icons exist, a provider block listing each with its asset path and license tier.
 */
namespace Nx.Icons;

/// <summary>nextui-icons.subset.json, written by icons build.</summary>
public sealed class IconSubsetManifest
{
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public string ProviderId { get; init; } = "";
    public string StyleId { get; init; } = "";
    public bool AllowProAssets { get; init; }
    public List<string> Icons { get; init; } = [];
    /// <summary>
    /// Null when there is no custom provider block.
    /// </summary>
    public IconSubsetProviderManifest? CustomProvider { get; init; }
}

public sealed class IconSubsetProviderManifest
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public SxIconRenderer Renderer { get; init; }
    public List<IconSubsetDefinition> Icons { get; init; } = [];
}

public sealed class IconSubsetDefinition
{
    public string Name { get; init; } = "";
    public string? AssetPath { get; init; }
    public SxIconLicenseTier LicenseTier { get; init; }
}

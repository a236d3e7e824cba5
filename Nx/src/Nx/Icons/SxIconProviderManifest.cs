namespace Nx.Icons;

/// <summary>An icon provider: its styles, named icons and alias table.</summary>
public sealed record SxIconProviderManifest
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public SxIconRenderer Renderer { get; init; }
    public string? BaseCssClass { get; init; }
    public string IconClassPrefix { get; init; } = "";
    public string? DefaultStyleId { get; init; }
    public SxIconLicenseTier LicenseTier { get; init; }
    /// <summary>True by default: a provider that lists no icons accepts any name.</summary>
    public bool AllowsUnknownIcons { get; init; } = true;
    public IReadOnlyList<SxIconStyleManifest> Styles { get; init; } = [];
    public IReadOnlyDictionary<string, SxIconDefinition> Icons { get; init; } = new Dictionary<string, SxIconDefinition>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> Aliases { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record SxIconStyleManifest
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? CssClass { get; init; }
    public string? AssetPath { get; init; }
    public bool IsDefault { get; init; }
    /// <summary>Pro styles are gated behind allowProAssets.</summary>
    public SxIconLicenseTier LicenseTier { get; init; }
    public IReadOnlyList<string> FallbackStyleIds { get; init; } = [];
}

public sealed record SxIconDefinition
{
    public string Name { get; init; } = "";
    public string? AssetPath { get; init; }
    public string? SvgMarkup { get; init; }
    public SxIconLicenseTier LicenseTier { get; init; }
    /// <summary>Empty means the icon exists in every style.</summary>
    public IReadOnlyList<string> StyleIds { get; init; } = [];
}

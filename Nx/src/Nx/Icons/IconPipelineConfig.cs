namespace Nx.Icons;

/// <summary>
/// nextui.icons.json. AllowProAssets stays false unless the file says true: Pro styles are
/// blocked without it.
/// </summary>
public sealed class IconPipelineConfig
{
    public string ProviderId { get; set; } = "fontawesome";
    public string StyleId { get; set; } = "regular";
    public string? FallbackProviderId { get; set; } = "fontawesome";
    public bool AllowProAssets { get; set; }
    public string CustomProviderId { get; set; } = "custom";
    public string CustomProviderDisplayName { get; set; } = "Custom Icons";
    public List<IconPipelineCustomIcon> CustomIcons { get; set; } = [];
}

public sealed class IconPipelineCustomIcon
{
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public SxIconLicenseTier LicenseTier { get; set; }
}

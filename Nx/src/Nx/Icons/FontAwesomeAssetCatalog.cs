/*
 * Builds the case-insensitive lookup of known Font Awesome icon names. Each plain name becomes a
 * definition with no style restriction, and each brand name one limited to the brands style.
 */
namespace Nx.Icons;

/// <summary>The Font Awesome icon names nx knows; fontawesome refuses names not listed here.</summary>
internal static class FontAwesomeAssetCatalog
{
    private static readonly string[] Names =
    [
        "plus", "xmark", "trash", "pen-to-square", "floppy-disk", "chevron-left", "chevron-right", "house", "bars",
        "circle-xmark", "circle-info", "circle-check", "triangle-exclamation",
        "diagram-project", "icons", "life-ring", "swatchbook",
        "magnifying-glass", "gear", "user", "bell", "envelope", "calendar", "download", "upload", "check", "copy"
    ];

    private static readonly string[] BrandNames = ["github"];

    public static IReadOnlyDictionary<string, SxIconDefinition> CreateDefinitions()
    {
        var icons = new Dictionary<string, SxIconDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in Names) icons[name] = new SxIconDefinition { Name = name };
        // This runs after the plain names, so a name in both arrays ends up as brands-only.
        foreach (var name in BrandNames) icons[name] = new SxIconDefinition { Name = name, StyleIds = ["brands"] };
        return icons;
    }
}

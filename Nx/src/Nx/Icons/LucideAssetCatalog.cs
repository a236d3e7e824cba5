/*
 * Builds the case-insensitive lookup of known Lucide icon names; each definition carries only its
 * name, so none has a style restriction.
 */
namespace Nx.Icons;

/// <summary>The Lucide icon names nx knows; lucide refuses names not listed here.</summary>
internal static class LucideAssetCatalog
{
    private static readonly string[] Names =
    [
        "plus", "x", "trash-2", "square-pen", "save", "chevron-left", "chevron-right", "house", "menu",
        "circle-x", "circle-info", "circle-check", "triangle-alert", "workflow", "shapes", "life-buoy", "swatch-book",
        "search", "settings", "user", "bell", "mail", "calendar", "download", "upload", "check", "copy"
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key, so Names must stay distinct ignoring case.
    /// </summary>
    public static IReadOnlyDictionary<string, SxIconDefinition> CreateDefinitions()
        => Names.ToDictionary(name => name, name => new SxIconDefinition { Name = name }, StringComparer.OrdinalIgnoreCase);
}

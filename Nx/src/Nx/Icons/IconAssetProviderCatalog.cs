/*
 * Keeps a registry of icon provider manifests, keyed by provider id without regard to case. The
 * constructor fills it with three built-in providers ("fontawesome", "bootstrap" and "lucide"),
 * and callers can add more through Register. Every manifest passes through NormalizeManifest
 * before it is stored. That step trims and lowercases ids, collapses duplicate styles, settles a
 * default style, and rebuilds the alias and icon maps with case-insensitive keys. TryGetProvider
 * normalizes the requested id the same way, so callers may pass any casing or surrounding
 * whitespace. A later Register with the same normalized id replaces the earlier manifest,
 * built-ins included.
 */
using System.Linq;

namespace Nx.Icons;

internal sealed class IconAssetProviderCatalog
{
    /// <summary>
    /// Keys are ids already trimmed and lowercased by NormalizeId. The ignore-case comparer is a
    /// second guard, so "Lucide" and "lucide" can never occupy two entries.
    /// </summary>
    private readonly Dictionary<string, SxIconProviderManifest> _providers = new(StringComparer.OrdinalIgnoreCase);

    public IconAssetProviderCatalog()
    {
        // Built-ins go in first, so any Register call made after construction with a built-in id
        // such as "lucide" overwrites that built-in manifest.
        RegisterBuiltIns();
    }

    public void Register(SxIconProviderManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The stored copy is normalized, never the caller's instance. Duplicate alias keys that
        // differ only by case make the dictionary copy inside NormalizeManifest throw here.
        var normalized = NormalizeManifest(manifest);
        // Indexer assignment instead of Add: registering an id twice silently keeps the last
        // manifest rather than throwing.
        _providers[normalized.Id] = normalized;
    }

    /// <summary>
    /// The id is trimmed and lowercased before lookup, so " FontAwesome " finds the "fontawesome"
    /// entry.
    /// </summary>
    public bool TryGetProvider(string providerId, out SxIconProviderManifest manifest)
        => _providers.TryGetValue(NormalizeId(providerId), out manifest!);

    private void RegisterBuiltIns()
    {
        // A CSS-font provider whose default is "regular"; every style except "regular", "solid"
        // and "brands" is marked Pro. Each FallbackStyleIds list starts with the style's own id
        // and walks toward "regular" and then "outline". "outline" is not a style of this
        // provider; it matches the "lucide" style. The resolver feeds these lists to
        // GetFallbackStyleCandidates, so that list entry can only take effect when another
        // provider is searched. Because AllowsUnknownIcons is false, only names present in
        // FontAwesomeAssetCatalog's definitions resolve.
        Register(new SxIconProviderManifest
        {
            Id = "fontawesome",
            DisplayName = "Font Awesome",
            Renderer = SxIconRenderer.CssFont,
            IconClassPrefix = "fa-",
            DefaultStyleId = "regular",
            Styles =
            [
                new SxIconStyleManifest
                {
                    // Both DefaultStyleId and IsDefault name this style. NormalizeManifest takes
                    // DefaultStyleId first and consults IsDefault only when DefaultStyleId is
                    // blank.
                    Id = "regular",
                    DisplayName = "Regular",
                    CssClass = "fa-regular",
                    IsDefault = true,
                    FallbackStyleIds = FallbackStyles("regular", "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "solid",
                    DisplayName = "Solid",
                    CssClass = "fa-solid",
                    FallbackStyleIds = FallbackStyles("solid", "regular", "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "brands",
                    DisplayName = "Brands",
                    CssClass = "fa-brands",
                    FallbackStyleIds = FallbackStyles("brands", "regular", "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "light",
                    DisplayName = "Light",
                    CssClass = "fa-light",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles("light", "regular", "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "thin",
                    DisplayName = "Thin",
                    CssClass = "fa-thin",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles("thin", "regular", "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "duotone",
                    DisplayName = "Duotone",
                    CssClass = "fa-duotone",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "duotone",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "sharp-solid",
                    DisplayName = "Sharp Solid",
                    CssClass = "fa-sharp fa-solid",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "sharp-solid",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "sharp-regular",
                    DisplayName = "Sharp Regular",
                    CssClass = "fa-sharp fa-regular",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "sharp-regular",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "sharp-light",
                    DisplayName = "Sharp Light",
                    CssClass = "fa-sharp fa-light",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "sharp-light",
                        "light",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "sharp-thin",
                    DisplayName = "Sharp Thin",
                    CssClass = "fa-sharp fa-thin",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "sharp-thin",
                        "thin",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "sharp-duotone",
                    DisplayName = "Sharp Duotone",
                    CssClass = "fa-sharp-duotone fa-solid",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "sharp-duotone",
                        "duotone",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "jelly",
                    DisplayName = "Jelly",
                    CssClass = "fa-jelly",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "jelly",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "jelly-fill",
                    DisplayName = "Jelly Fill",
                    CssClass = "fa-jelly-fill",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "jelly-fill",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "jelly-duo",
                    DisplayName = "Jelly Duo",
                    CssClass = "fa-jelly-duo",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "jelly-duo",
                        "duotone",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "slab",
                    DisplayName = "Slab",
                    CssClass = "fa-slab",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "slab",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "slab-press",
                    DisplayName = "Slab Press",
                    CssClass = "fa-slab-press",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "slab-press",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "chisel",
                    DisplayName = "Chisel",
                    CssClass = "fa-chisel",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "chisel",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "etch",
                    DisplayName = "Etch",
                    CssClass = "fa-etch",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "etch",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "whiteboard",
                    DisplayName = "Whiteboard",
                    CssClass = "fa-whiteboard",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "whiteboard",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "utility",
                    DisplayName = "Utility",
                    CssClass = "fa-utility",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "utility",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "utility-fill",
                    DisplayName = "Utility Fill",
                    CssClass = "fa-utility-fill",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "utility-fill",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "utility-duo",
                    DisplayName = "Utility Duo",
                    CssClass = "fa-utility-duo",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "utility-duo",
                        "duotone",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "notdog",
                    DisplayName = "Notdog",
                    CssClass = "fa-notdog",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "notdog",
                        "solid",
                        "regular",
                        "outline")
                },
                new SxIconStyleManifest
                {
                    Id = "notdog-duo",
                    DisplayName = "Notdog Duo",
                    CssClass = "fa-notdog-duo",
                    LicenseTier = SxIconLicenseTier.Pro,
                    FallbackStyleIds = FallbackStyles(
                        "notdog-duo",
                        "duotone",
                        "solid",
                        "regular",
                        "outline")
                }
            ],
            AllowsUnknownIcons = false,
            Icons = FontAwesomeAssetCatalog.CreateDefinitions(),
            Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["action.add"] = "plus",
                ["action.close"] = "xmark",
                ["action.delete"] = "trash",
                ["action.edit"] = "pen-to-square",
                ["action.save"] = "floppy-disk",
                ["navigation.back"] = "chevron-left",
                ["navigation.forward"] = "chevron-right",
                ["navigation.home"] = "house",
                ["navigation.menu"] = "bars",
                ["status.error"] = "circle-xmark",
                ["status.info"] = "circle-info",
                ["status.success"] = "circle-check",
                ["status.warning"] = "triangle-exclamation"
            }
        });

        // A single-style CSS-font provider. Icons and AllowsUnknownIcons are not set here, so
        // whether names outside the alias table resolve depends on the manifest type's defaults.
        // Besides the semantic "action.", "navigation." and "status." keys, the aliases map four
        // names used by the "fontawesome" provider to this provider's names. The resolver applies
        // a provider's alias table to the requested name, so such a name still finds a counterpart
        // when this provider is searched.
        Register(new SxIconProviderManifest
        {
            Id = "bootstrap",
            DisplayName = "Bootstrap Icons",
            Renderer = SxIconRenderer.CssFont,
            BaseCssClass = "bi",
            IconClassPrefix = "bi-",
            DefaultStyleId = "regular",
            Styles =
            [
                new SxIconStyleManifest
                {
                    // No FallbackStyleIds are given, so when this style is the source style,
                    // GetFallbackStyleCandidates yields only the configured style id and
                    // "regular".
                    Id = "regular",
                    DisplayName = "Regular",
                    CssClass = "bi",
                    IsDefault = true
                }
            ],
            Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["action.add"] = "plus-lg",
                ["action.close"] = "x-lg",
                ["action.delete"] = "trash",
                ["action.edit"] = "pencil-square",
                ["action.save"] = "floppy",
                ["navigation.back"] = "chevron-left",
                ["navigation.forward"] = "chevron-right",
                ["navigation.home"] = "house",
                ["navigation.menu"] = "list",
                ["status.error"] = "x-circle",
                ["status.info"] = "info-circle",
                ["status.success"] = "check-circle",
                ["status.warning"] = "exclamation-triangle",
                ["diagram-project"] = "diagram-3",
                ["icons"] = "boxes",
                ["life-ring"] = "life-preserver",
                ["swatchbook"] = "palette"
            }
        });

        // No IconClassPrefix is given; NormalizeManifest turns the null into an empty prefix. As
        // with "fontawesome", AllowsUnknownIcons is false, so only names from LucideAssetCatalog's
        // definitions or alias targets can resolve.
        Register(new SxIconProviderManifest
        {
            Id = "lucide",
            DisplayName = "Lucide",
            Renderer = SxIconRenderer.Lucide,
            BaseCssClass = "sx-lucide-icon",
            DefaultStyleId = "outline",
            AllowsUnknownIcons = false,
            Styles =
            [
                new SxIconStyleManifest
                {
                    // "regular" and "solid" are style ids of the "fontawesome" provider. When
                    // resolution moves from this provider to "fontawesome", this list lets
                    // ResolveFallbackStyleId land on one of them.
                    Id = "outline",
                    DisplayName = "Outline",
                    IsDefault = true,
                    FallbackStyleIds = FallbackStyles(
                        "outline",
                        "regular",
                        "solid")
                }
            ],
            Icons = LucideAssetCatalog.CreateDefinitions(),
            Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["action.add"] = "plus",
                ["action.close"] = "x",
                ["action.delete"] = "trash-2",
                ["action.edit"] = "square-pen",
                ["action.save"] = "save",
                ["navigation.back"] = "chevron-left",
                ["navigation.forward"] = "chevron-right",
                ["navigation.home"] = "house",
                ["navigation.menu"] = "menu",
                ["status.error"] = "circle-x",
                ["status.info"] = "circle-info",
                ["status.success"] = "circle-check",
                ["status.warning"] = "triangle-alert",
                ["diagram-project"] = "workflow",
                ["icons"] = "shapes",
                ["life-ring"] = "life-buoy",
                ["swatchbook"] = "swatch-book"
            }
        });
    }

    /// <summary>
    /// Builds a normalized copy with a `with` expression. Styles, aliases and icons are rebuilt
    /// rather than shared with the input, while every other property carries over unchanged.
    /// </summary>
    private static SxIconProviderManifest NormalizeManifest(SxIconProviderManifest manifest)
    {
        // GroupBy keeps groups in order of each id's first appearance, and Last picks the final
        // duplicate. For styles [A "regular", B "solid", C "Regular"], the result is [C, B]: C
        // takes A's position.
        var styles = manifest.Styles
            .Select(NormalizeStyle)
            .GroupBy(style => style.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray();
        // Default-style precedence: a non-blank DefaultStyleId, then the first style flagged
        // IsDefault, then the first style, then null when there are no styles. DefaultStyleId is
        // not checked against the style list here.
        var defaultStyleId = NormalizeOptionalId(manifest.DefaultStyleId)
                             ?? styles.FirstOrDefault(style => style.IsDefault)?.Id
                             ?? styles.FirstOrDefault()?.Id;

        // A blank or missing DisplayName falls back to the normalized id.
        return manifest with
        {
            Id = NormalizeId(manifest.Id),
            DisplayName = NormalizeText(manifest.DisplayName) ?? NormalizeId(manifest.Id),
            BaseCssClass = NormalizeText(manifest.BaseCssClass),
            IconClassPrefix = manifest.IconClassPrefix ?? "",
            DefaultStyleId = defaultStyleId,
            Styles = styles,
            Aliases = new Dictionary<string, string>(manifest.Aliases, StringComparer.OrdinalIgnoreCase),
            Icons = manifest.Icons
                .Select(pair => NormalizeDefinition(pair.Value))
                .ToDictionary(definition => definition.Name, definition => definition, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Name is only trimmed, keeping its case, so the resolver reports names as authored. StyleIds
    /// are lowercased and de-duplicated. This catalog's NormalizeId turns null or blank ids into
    /// empty strings, and the Where step drops them.
    /// </summary>
    private static SxIconDefinition NormalizeDefinition(SxIconDefinition definition) =>
        definition with
        {
            Name = NormalizeText(definition.Name) ?? "",
            AssetPath = NormalizeText(definition.AssetPath),
            StyleIds = definition.StyleIds
                .Select(NormalizeId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };

    /// <summary>
    /// Applies the same id and text rules as NormalizeDefinition to one style. CssClass and
    /// AssetPath become null when blank, and FallbackStyleIds loses blank and duplicate entries
    /// while keeping the first-seen order.
    /// </summary>
    private static SxIconStyleManifest NormalizeStyle(SxIconStyleManifest style) =>
        style with
        {
            Id = NormalizeId(style.Id),
            DisplayName = NormalizeText(style.DisplayName) ?? NormalizeId(style.Id),
            CssClass = NormalizeText(style.CssClass),
            AssetPath = NormalizeText(style.AssetPath),
            FallbackStyleIds = style.FallbackStyleIds
                .Select(NormalizeId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };

    /// <summary>
    /// Never returns null: null or whitespace becomes an empty string, and "  Solid " becomes
    /// "solid". The resolver has its own NormalizeId, which returns null for blanks instead.
    /// </summary>
    private static string NormalizeId(string? value)
        => (value ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Maps blank results to null so the ?? chain in NormalizeManifest moves on to the next
    /// candidate.
    /// </summary>
    private static string? NormalizeOptionalId(string? value)
    {
        var normalized = NormalizeId(value);
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Trims text, returning null for blank input so callers can supply a ?? default.
    /// </summary>
    private static string? NormalizeText(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Returns the argument array itself as a read-only list. It exists to keep the manifest
    /// initializers short.
    /// </summary>
    private static IReadOnlyList<string> FallbackStyles(params string[] styleIds) => styleIds;
}

/*
 * Turns a requested icon name into an SxResolvedIcon using the provider catalog and a pipeline
 * config, and neither is changed here. Resolve chooses the provider in this order: a
 * "provider:name" prefix, the configured ProviderId, or "fontawesome". An unregistered provider is
 * swapped for the configured fallback provider. ResolveWithProvider maps aliases, finds the
 * definition and picks a style that respects Pro licensing. When the icon or style is unavailable,
 * it tries the configured fallback provider once and then another style of the same provider. If
 * all of these fail, it returns a Missing result carrying a diagnostic. The usedFallback flag caps
 * provider hopping at one level.
 */
namespace Nx.Icons;

internal sealed class IconAssetResolver
{
    /// <summary>
    /// Provider id stamped on every Missing result, distinct from any registered provider's id.
    /// </summary>
    private const string MissingProviderId = "missing";

    private readonly IconAssetProviderCatalog _catalog;
    private readonly IconPipelineConfig _config;

    public IconAssetResolver(IconAssetProviderCatalog catalog, IconPipelineConfig config)
    {
        _catalog = catalog;
        _config = config;
    }

    public SxResolvedIcon Resolve(string name)
    {
        var requestedName = NormalizeName(name);
        // A null or whitespace name is trimmed to empty here and reported as missing before any
        // provider lookup.
        if (requestedName.Length == 0)
            return Missing(requestedName, "Icon name is empty.");

        // This NormalizeId returns null for blank config, so the ?? default applies.
        var providerId = NormalizeId(_config.ProviderId) ?? "fontawesome";
        // A prefix overrides the configured provider: "lucide:house" switches to "lucide" and
        // resolves "house".
        if (TrySplitProviderQualifiedName(requestedName, out var explicitProviderId, out var iconName))
        {
            providerId = explicitProviderId;
            requestedName = iconName;
        }

        // An unregistered provider is replaced by FallbackProviderId, or "fontawesome" when that
        // is blank. Passing usedFallback true stops ResolveWithProvider from hopping again. The
        // "not registered" text then becomes the result's diagnostic even if the icon resolves.
        if (!_catalog.TryGetProvider(providerId, out var provider))
        {
            var requestedProvider = providerId;
            var fallbackProvider = NormalizeId(_config.FallbackProviderId) ?? "fontawesome";
            if (!_catalog.TryGetProvider(fallbackProvider, out provider))
                return Missing(requestedName, $"Icon provider '{providerId}' was not registered.");

            return ResolveWithProvider(
                requestedName,
                provider,
                true,
                $"Icon provider '{requestedProvider}' was not registered.");
        }

        return ResolveWithProvider(requestedName, provider, false, null);
    }

    private SxResolvedIcon ResolveWithProvider(
        string requestedName,
        SxIconProviderManifest provider,
        bool usedFallback,
        string? diagnostic,
        string? styleIdOverride = null)
    {
        // Aliases are looked up with the original requested name, ignoring case. In "lucide",
        // "action.add" becomes "plus". Diagnostics below still quote the requested name, not the
        // alias target.
        var resolvedName = provider.Aliases.TryGetValue(requestedName, out var alias)
            ? NormalizeName(alias)
            : requestedName;
        var definition = ResolveDefinition(resolvedName, provider);
        // The style is chosen independently of the definition. styleFallbackReason is non-null
        // when the requested style is Pro-locked or unknown to this provider, and the returned
        // style is then the provider default.
        var style = ResolveStyle(provider, out var styleFallbackReason, styleIdOverride);

        if (definition is null)
        {
            // Provider fallback is tried only on the first hop. A success keeps the fallback icon
            // but replaces its diagnostic with the not-found message.
            if (!usedFallback &&
                TryResolveFromFallbackProvider(requestedName, style, $"Icon '{requestedName}' was not found in '{provider.Id}'.", out var fallback))
                return fallback with
                {
                    UsedFallback = true,
                    Diagnostic = $"Icon '{requestedName}' was not found in '{provider.Id}'."
                };

            return Missing(requestedName, $"Icon '{requestedName}' was not found in '{provider.Id}'.");
        }

        var styleFallbackUsed = styleFallbackReason is not null;
        // Example: config StyleId "light", AllowProAssets false, provider "fontawesome",
        // FallbackProviderId "lucide". ResolveStyle returns "regular" with a "requires Pro assets"
        // reason. The candidates are "light", "regular" and "outline", and "outline" exists in
        // "lucide". If "lucide" has the icon, its result is returned, marked UsedFallback.
        if (styleFallbackUsed && !usedFallback &&
            TryResolveStyleFromFallbackProvider(requestedName, provider.Id, style, styleFallbackReason!, out var styleFallback))
            return styleFallback;

        // The definition lists StyleIds and the chosen style is not among them. The fallback
        // provider is tried first, then another allowed style of this provider that the definition
        // supports.
        if (!IsDefinitionAvailableForStyle(definition, style))
        {
            var unavailableStyleDiagnostic = $"Icon '{requestedName}' is not available in style '{style?.Id}' for '{provider.Id}'.";
            if (!usedFallback &&
                TryResolveFromFallbackProvider(requestedName, style, unavailableStyleDiagnostic, out var unavailableStyleFallback))
                return unavailableStyleFallback;

            // Candidates follow GetFallbackStyleCandidates order, filtered to styles that exist in
            // this provider and are allowed.
            var providerFallbackStyle = ResolveProviderFallbackStyleForDefinition(provider, definition, style);
            if (providerFallbackStyle is not null)
            {
                style = providerFallbackStyle;
                styleFallbackUsed = true;
                styleFallbackReason = unavailableStyleDiagnostic;
            }
            else
            {
                return Missing(requestedName, unavailableStyleDiagnostic);
            }
        }

        // A provider-level diagnostic passed in by the caller takes precedence over a
        // style-fallback reason.
        var thisDiagnostic = diagnostic ?? styleFallbackReason;

        return new SxResolvedIcon
        {
            Renderer = provider.Renderer,
            ProviderId = provider.Id,
            StyleId = style?.Id,
            Name = definition.Name,
            IsMissing = provider.Renderer == SxIconRenderer.Missing,
            UsedFallback = usedFallback || styleFallbackUsed,
            Diagnostic = thisDiagnostic
        };
    }

    /// <summary>
    /// Used when the icon is missing or not offered in the needed style. Only a non-blank
    /// configured FallbackProviderId counts here; the "fontawesome" default from Resolve does not
    /// apply. The fallback provider's own alias table maps the requested name, and the chosen style
    /// id is passed as an override. The recursive call gets usedFallback true, so it cannot hop
    /// again. A Missing outcome returns false, leaving the caller to build its own Missing result.
    /// </summary>
    private bool TryResolveFromFallbackProvider(
        string requestedName,
        SxIconStyleManifest? sourceStyle,
        string diagnostic,
        out SxResolvedIcon resolved)
    {
        resolved = null!;
        var fallbackProviderId = NormalizeId(_config.FallbackProviderId);
        if (fallbackProviderId is null || !_catalog.TryGetProvider(fallbackProviderId, out var fallbackProvider))
            return false;

        var fallbackName = fallbackProvider.Aliases.TryGetValue(requestedName, out var alias)
            ? NormalizeName(alias)
            : requestedName;
        // The definition must exist before a style is chosen, because ResolveFallbackStyleId needs
        // it to test style availability.
        if (ResolveDefinition(fallbackName, fallbackProvider) is null)
            return false;

        var definition = ResolveDefinition(fallbackName, fallbackProvider);
        var fallbackStyleId = ResolveFallbackStyleId(sourceStyle, fallbackProvider, definition!);
        resolved = ResolveWithProvider(requestedName, fallbackProvider, true, diagnostic, fallbackStyleId);
        return !resolved.IsMissing;
    }

    /// <summary>
    /// Same as TryResolveFromFallbackProvider, except that it also returns false when the fallback
    /// provider is the current one. That keeps a style fallback from sending resolution back into
    /// the provider that produced it.
    /// </summary>
    private bool TryResolveStyleFromFallbackProvider(
        string requestedName,
        string currentProviderId,
        SxIconStyleManifest? sourceStyle,
        string styleFallbackReason,
        out SxResolvedIcon resolved)
    {
        resolved = null!;
        var fallbackProviderId = NormalizeId(_config.FallbackProviderId);
        if (fallbackProviderId is null ||
            string.Equals(fallbackProviderId, currentProviderId, StringComparison.OrdinalIgnoreCase) ||
            !_catalog.TryGetProvider(fallbackProviderId, out var fallbackProvider))
            return false;

        var fallbackName = fallbackProvider.Aliases.TryGetValue(requestedName, out var alias)
            ? NormalizeName(alias)
            : requestedName;
        var definition = ResolveDefinition(fallbackName, fallbackProvider);
        if (definition is null)
            return false;

        var fallbackStyleId = ResolveFallbackStyleId(sourceStyle, fallbackProvider, definition);
        resolved = ResolveWithProvider(requestedName, fallbackProvider, true, styleFallbackReason, fallbackStyleId);
        return !resolved.IsMissing;
    }

    /// <summary>
    /// A registered definition is returned as a copy with its name trimmed. Without a match, a
    /// provider that allows unknown icons gets a definition built from the name and the provider's
    /// LicenseTier. Otherwise the result is null.
    /// </summary>
    private static SxIconDefinition? ResolveDefinition(string name, SxIconProviderManifest provider)
    {
        if (provider.Icons.TryGetValue(name, out var definition))
            return definition with { Name = NormalizeName(definition.Name) };

        return provider.AllowsUnknownIcons
            ? new SxIconDefinition { Name = name, LicenseTier = provider.LicenseTier }
            : null;
    }

    /// <summary>
    /// Three tiers: the first candidate style that exists in the fallback provider, is allowed and
    /// is supported by the definition; then the provider default if the definition supports it;
    /// then any allowed supported style. A null result leaves ResolveStyle to choose from config
    /// and defaults.
    /// </summary>
    private string? ResolveFallbackStyleId(
        SxIconStyleManifest? sourceStyle,
        SxIconProviderManifest fallbackProvider,
        SxIconDefinition fallbackDefinition)
    {
        foreach (var styleId in GetFallbackStyleCandidates(sourceStyle))
        {
            var fallbackStyle = fallbackProvider.Styles.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, styleId, StringComparison.OrdinalIgnoreCase));

            if (fallbackStyle is not null &&
                IsStyleAllowed(fallbackStyle) &&
                IsDefinitionAvailableForStyle(fallbackDefinition, fallbackStyle))
                return fallbackStyle.Id;
        }

        var defaultFallbackStyle = ResolveDefaultStyle(fallbackProvider);
        if (defaultFallbackStyle is not null &&
            IsDefinitionAvailableForStyle(fallbackDefinition, defaultFallbackStyle))
            return defaultFallbackStyle.Id;

        var anyAvailableStyle = fallbackProvider.Styles
            .Where(IsStyleAllowed)
            .FirstOrDefault(style => IsDefinitionAvailableForStyle(fallbackDefinition, style));

        return anyAvailableStyle?.Id;
    }

    /// <summary>
    /// Yields lazily, in order: the configured StyleId, the source style's id, then its
    /// FallbackStyleIds. Blanks are skipped and repeats are dropped ignoring case. For source
    /// "duotone" with config unset, the order is "duotone", "solid", "regular", "outline".
    /// </summary>
    private IEnumerable<string> GetFallbackStyleCandidates(SxIconStyleManifest? sourceStyle)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var styleId in new[] { _config.StyleId, sourceStyle?.Id })
        {
            var normalized = NormalizeId(styleId);
            if (normalized is not null && seen.Add(normalized))
                yield return normalized;
        }

        if (sourceStyle is null)
            yield break;

        foreach (var styleId in sourceStyle.FallbackStyleIds)
        {
            var normalized = NormalizeId(styleId);
            if (normalized is not null && seen.Add(normalized))
                yield return normalized;
        }
    }

    private SxIconStyleManifest? ResolveProviderFallbackStyleForDefinition(
        SxIconProviderManifest provider,
        SxIconDefinition definition,
        SxIconStyleManifest? currentStyle)
    {
        return GetFallbackStyleCandidates(currentStyle)
            .Select(styleId => provider.Styles.FirstOrDefault(style =>
                string.Equals(style.Id, styleId, StringComparison.OrdinalIgnoreCase)))
            .Where(style => style is not null && IsStyleAllowed(style))
            .FirstOrDefault(style => IsDefinitionAvailableForStyle(definition, style!));
    }

    /// <summary>
    /// A null style, or a definition with no StyleIds, counts as available everywhere.
    /// </summary>
    private static bool IsDefinitionAvailableForStyle(SxIconDefinition definition, SxIconStyleManifest? style)
    {
        return style is null ||
               definition.StyleIds.Count == 0 ||
               definition.StyleIds.Contains(style.Id, StringComparer.OrdinalIgnoreCase);
    }

    private SxIconStyleManifest? ResolveStyle(
        SxIconProviderManifest provider,
        out string? fallbackReason,
        string? styleIdOverride = null)
    {
        fallbackReason = null;
        // Precedence: the override, then config StyleId, then the provider's DefaultStyleId.
        var requested = NormalizeId(styleIdOverride) ?? NormalizeId(_config.StyleId) ?? provider.DefaultStyleId;
        var requestedStyle = provider.Styles.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, requested, StringComparison.OrdinalIgnoreCase));

        if (requestedStyle is not null && IsStyleAllowed(requestedStyle))
            return requestedStyle;

        // The fallback reason distinguishes a Pro-locked style from an id this provider lacks. For
        // example, "duotone" on "bootstrap" reports "not supported by 'bootstrap'" and returns
        // "regular". A blank request yields no reason.
        var fallback = ResolveDefaultStyle(provider);
        if (requestedStyle is not null && !IsStyleAllowed(requestedStyle))
            fallbackReason = $"Icon style '{requestedStyle.Id}' requires Pro assets.";
        else if (requestedStyle is null && !string.IsNullOrWhiteSpace(requested))
            fallbackReason = $"Icon style '{requested}' is not supported by '{provider.Id}'.";

        return fallback;
    }

    /// <summary>
    /// Prefers the provider default when it is allowed, then the first allowed style. If every
    /// style is Pro-locked, it returns the first style anyway, and it returns null only when the
    /// provider has no styles.
    /// </summary>
    private SxIconStyleManifest? ResolveDefaultStyle(SxIconProviderManifest provider)
    {
        var defaultStyleId = NormalizeId(provider.DefaultStyleId);
        var defaultStyle = defaultStyleId is null
            ? null
            : provider.Styles.FirstOrDefault(style =>
                string.Equals(style.Id, defaultStyleId, StringComparison.OrdinalIgnoreCase));

        if (defaultStyle is null || !IsStyleAllowed(defaultStyle))
        {
            var firstAllowedStyle = provider.Styles.FirstOrDefault(IsStyleAllowed);
            if (firstAllowedStyle is null)
                return provider.Styles.FirstOrDefault();
            return firstAllowedStyle;
        }

        return defaultStyle;
    }

    /// <summary>
    /// AllowProAssets unlocks every style; otherwise only styles whose tier is not Pro are allowed.
    /// </summary>
    private bool IsStyleAllowed(SxIconStyleManifest style) => _config.AllowProAssets || style.LicenseTier != SxIconLicenseTier.Pro;

    /// <summary>
    /// StyleId is left unset on missing results.
    /// </summary>
    private static SxResolvedIcon Missing(string name, string diagnostic)
        => new()
        {
            Renderer = SxIconRenderer.Missing,
            ProviderId = MissingProviderId,
            Name = name,
            IsMissing = true,
            Diagnostic = diagnostic
        };

    /// <summary>
    /// Trims only and keeps case, because definition names keep their authored case.
    /// </summary>
    private static string NormalizeName(string? value) => (value ?? "").Trim();

    /// <summary>
    /// Splits at the first colon. A colon at either end (":x", "lucide:") leaves the whole string
    /// as the icon name. For "Lucide: House", the provider becomes "lucide" and the icon name
    /// becomes "House".
    /// </summary>
    private static bool TrySplitProviderQualifiedName(string value, out string providerId, out string iconName)
    {
        providerId = "";
        iconName = "";

        var separatorIndex = value.IndexOf(':');
        if (separatorIndex <= 0 || separatorIndex == value.Length - 1)
            return false;

        var normalizedProviderId = NormalizeId(value[..separatorIndex]);
        var normalizedIconName = NormalizeName(value[(separatorIndex + 1)..]);
        if (normalizedProviderId is null || normalizedIconName.Length == 0)
            return false;

        providerId = normalizedProviderId;
        iconName = normalizedIconName;
        return true;
    }

    /// <summary>
    /// Unlike the catalog's NormalizeId, this one returns null for blank input so callers can chain
    /// defaults with ??.
    /// </summary>
    private static string? NormalizeId(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}

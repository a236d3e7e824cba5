namespace Nx.Icons;

/// <summary>
/// Rendering strategy for a resolved icon.
/// </summary>
public enum SxIconRenderer
{
    CssFont,
    Lucide,
    SvgSprite,
    InlineSvg,
    Image,
    /// <summary>
    /// Missing marks an icon that did not resolve to any rendering strategy.
    /// </summary>
    Missing
}

/// <summary>
/// Only two levels exist; Warning is the default zero value.
/// </summary>
public enum IconDiagnosticSeverity
{
    Warning,
    Error
}

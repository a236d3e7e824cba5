/*
 * Holds the results that icon scan, build and verify hand back: references found in sources, the
 * written manifest path with counts, and diagnostics tied to a reference.
 */
namespace Nx.Icons;

public sealed class IconReference
{
    public string Name { get; init; } = "";
    /// <summary>Relative to the scanned root.</summary>
    public string SourceFile { get; init; } = "";
    /// <summary>
    /// The line within SourceFile where the name was found.
    /// </summary>
    public int Line { get; init; }
}

public sealed class IconScanResult
{
    public string RootDirectory { get; init; } = "";
    public IconPipelineConfig Config { get; init; } = new();
    public List<IconReference> References { get; init; } = [];
}

public sealed class IconBuildResult
{
    public string ManifestPath { get; init; } = "";
    /// <summary>
    /// Null when no custom sprite was written.
    /// </summary>
    public string? CustomSpritePath { get; init; }
    public int IconCount { get; init; }
    public int CustomIconCount { get; init; }
}

public sealed class IconVerifyResult
{
    public IconScanResult Scan { get; init; } = new();
    public List<IconDiagnostic> Diagnostics { get; init; } = [];
    /// <summary>
    /// Set by the producer; nothing here derives it from Diagnostics.
    /// </summary>
    public bool Success { get; init; }
}

public sealed class IconDiagnostic
{
    public IconDiagnosticSeverity Severity { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Message { get; init; } = "";
    public string? SourceFile { get; init; }
    /// <summary>
    /// Nullable so a diagnostic can exist without a location, though both factories always fill it.
    /// </summary>
    public int? Line { get; init; }

    /// <summary>
    /// Error and Warning differ only in severity; both copy the name, file and line from the
    /// reference.
    /// </summary>
    public static IconDiagnostic Error(string code, IconReference reference, string message)
        => Create(IconDiagnosticSeverity.Error, code, reference, message);

    public static IconDiagnostic Warning(string code, IconReference reference, string message)
        => Create(IconDiagnosticSeverity.Warning, code, reference, message);

    private static IconDiagnostic Create(IconDiagnosticSeverity severity, string code, IconReference reference, string message) => new()
    {
        Severity = severity,
        Code = code,
        Name = reference.Name,
        Message = message,
        SourceFile = reference.SourceFile,
        Line = reference.Line
    };
}

/*
 * Immutable description of one publish run. Required init-only members carry the repository root,
 * project and profile paths, the loaded profile, the platform and the destination. The optional
 * ones default to the Release configuration, an empty architecture list and an empty
 * case-insensitive map of build property overrides.
 */
namespace NextUI.Publish.Model;

public sealed class AppPublishRequest
{
    public required string RepositoryRoot { get; init; }
    public required string ProjectPath { get; init; }
    public required string ProfilePath { get; init; }
    public required AppPublishProfile Profile { get; init; }
    public required AppPlatform Platform { get; init; }
    public required PublishDestinationKind Destination { get; init; }

    public string Configuration { get; init; } = "Release";
    public IReadOnlyList<AppArchitecture> Architectures { get; init; } = Array.Empty<AppArchitecture>();
    public string? OutputDirectory { get; init; }
    public string? DeviceId { get; init; }
    public int? BuildNumber { get; init; }
    public string? DisplayVersion { get; init; }
    public IReadOnlyDictionary<string, string> BuildPropertyOverrides { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public bool DryRun { get; init; }
}

/*
 * Scans a Gateway output folder laid out as platform/runtime-identifier/file and picks release
 * files by name pattern. It records each file's size, SHA-256, last write time and download URL in
 * a manifest, which is serialized to indented camel-case JSON. Write calls Build, which resolves
 * the output root against the repository root, validates version and channel, then has
 * DiscoverArtifacts walk the tree. The manifest path is resolved from the same two roots, so the
 * JSON lands at the top of the scanned folder. A dry run still builds the manifest, hashing every
 * artifact, but writes nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NextUI.Publish.Gateway;

public sealed record GatewayProductReleaseManifestRequest
{
    /// <summary>
    /// The default is captured when the request instance is created, not when Build runs.
    /// </summary>
    public string RepositoryRoot { get; init; } = Directory.GetCurrentDirectory();

    /// <summary>
    /// A relative value is resolved against RepositoryRoot. An absolute value is used as is and
    /// ignores RepositoryRoot.
    /// </summary>
    public string OutputRoot { get; init; } = "artifacts/gateway";

    public string Version { get; init; } = GatewayProductReleaseManifestDefaults.Version;

    public string Channel { get; init; } = GatewayProductReleaseManifestDefaults.Channel;

    /// <summary>
    /// When null or whitespace, each artifact URL is just its forward-slash relative path.
    /// </summary>
    public string? BaseUrl { get; init; }

    public bool DryRun { get; init; }
}

/// <summary>
/// CreatedAtUtc is the moment Build ran, while each artifact carries its own file's last write
/// time.
/// </summary>
public sealed record GatewayProductReleaseManifest(
    string Product,
    string Version,
    string Channel,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<GatewayProductReleaseArtifact> Artifacts);

/// <summary>
/// RelativePath is relative to the output root with forward slashes. Primary is false only for the
/// install script and certificate kinds.
/// </summary>
public sealed record GatewayProductReleaseArtifact(
    string Platform,
    string RuntimeIdentifier,
    string Architecture,
    string Kind,
    string FileName,
    string RelativePath,
    string Url,
    long Size,
    string Sha256,
    DateTimeOffset CreatedAtUtc,
    bool Primary);

public static class GatewayProductReleaseManifestWriter
{
    public const string ManifestFileName = "gateway-release-manifest.json";

    /// <summary>
    /// Property names become camel case, so RuntimeIdentifier is written as runtimeIdentifier.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// For example, "/repo" with "artifacts/gateway" gives
    /// "/repo/artifacts/gateway/gateway-release-manifest.json". A relative repository root is
    /// resolved against the current directory.
    /// </summary>
    public static string ResolveManifestPath(string repositoryRoot, string outputRoot)
    {
        var repositoryPath = Path.GetFullPath(repositoryRoot);
        var outputPath = Path.GetFullPath(outputRoot, repositoryPath);
        return Path.Combine(outputPath, ManifestFileName);
    }

    public static GatewayProductReleaseManifest Build(GatewayProductReleaseManifestRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var repositoryPath = Path.GetFullPath(request.RepositoryRoot);
        var outputPath = Path.GetFullPath(request.OutputRoot, repositoryPath);
        // Version and channel are trimmed, and blank values throw before any disk access.
        var version = RequireValue(request.Version, nameof(request.Version));
        var channel = RequireValue(request.Channel, nameof(request.Channel));
        // outputPath is already absolute, so the GetFullPath call inside DiscoverArtifacts leaves
        // it unchanged.
        var artifacts = DiscoverArtifacts(outputPath, request.BaseUrl);
        return new GatewayProductReleaseManifest(
            Product: GatewayProductReleaseManifestDefaults.Product,
            Version: version,
            Channel: channel,
            CreatedAtUtc: DateTimeOffset.UtcNow,
            Artifacts: artifacts);
    }

    public static GatewayProductReleaseManifest Write(
        GatewayProductReleaseManifestRequest request,
        IPublishReporter? reporter = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        var output = reporter ?? NullPublishReporter.Instance;
        var manifest = Build(request);
        var manifestPath = ResolveManifestPath(request.RepositoryRoot, request.OutputRoot);
        if (request.DryRun)
        {
            output.Info($"Dry run: write Gateway release manifest {manifestPath}.");
            return manifest;
        }

        // The path always ends in the manifest file name, so GetDirectoryName has a directory to
        // return.
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, JsonOptions));
        output.Info($"Gateway release manifest: {manifestPath}");
        return manifest;
    }

    internal static IReadOnlyList<GatewayProductReleaseArtifact> DiscoverArtifacts(string outputRoot, string? baseUrl)
    {
        var outputPath = Path.GetFullPath(outputRoot);
        // A missing output root yields a manifest with an empty artifact list rather than an
        // exception.
        if (!Directory.Exists(outputPath))
        {
            return [];
        }

        var artifacts = new List<GatewayProductReleaseArtifact>();
        // Only these three subfolders are scanned. Files placed directly in a platform folder or
        // nested deeper than one runtime folder are never picked up, and that includes the
        // manifest itself.
        foreach (var platform in new[] { "macos", "windows", "linux" })
        {
            var platformRoot = Path.Combine(outputPath, platform);
            if (!Directory.Exists(platformRoot))
            {
                continue;
            }

            foreach (var directory in Directory.EnumerateDirectories(platformRoot).Order(StringComparer.OrdinalIgnoreCase))
            {
                var runtimeIdentifier = Path.GetFileName(directory);
                if (string.IsNullOrWhiteSpace(runtimeIdentifier))
                {
                    continue;
                }

                foreach (var filePath in Directory.EnumerateFiles(directory).Order(StringComparer.OrdinalIgnoreCase))
                {
                    // Name patterns are matched independently of the platform folder the file sits
                    // in, and non-matching files are skipped.
                    if (!TryResolveArtifactKind(filePath, out var kind, out var primary))
                    {
                        continue;
                    }

                    // For example, "windows\win-x64\x.msix" becomes "windows/win-x64/x.msix".
                    var relativePath = NormalizePath(Path.GetRelativePath(outputPath, filePath));
                    var info = new FileInfo(filePath);
                    artifacts.Add(new GatewayProductReleaseArtifact(
                        Platform: platform,
                        RuntimeIdentifier: runtimeIdentifier,
                        Architecture: ResolveArchitecture(runtimeIdentifier),
                        Kind: kind,
                        FileName: Path.GetFileName(filePath),
                        RelativePath: relativePath,
                        Url: BuildUrl(baseUrl, relativePath),
                        Size: info.Length,
                        Sha256: ComputeSha256(filePath),
                        CreatedAtUtc: new DateTimeOffset(info.LastWriteTimeUtc),
                        Primary: primary));
                }
            }
        }

        // The final order is macos, windows, linux, then runtime identifier, kind rank and file
        // name, so on linux-x64 a .tar.gz comes before the .deb, which comes before the .rpm.
        return artifacts
            .OrderBy(artifact => ResolvePlatformOrder(artifact.Platform))
            .ThenBy(artifact => artifact.RuntimeIdentifier, StringComparer.OrdinalIgnoreCase)
            .ThenBy(artifact => ResolveKindOrder(artifact.Kind))
            .ThenBy(artifact => artifact.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string RequireValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{parameterName} is required.", parameterName);
        }

        return value.Trim();
    }

    /// <summary>
    /// Checks run in order, the first match wins, and comparisons ignore case. On failure kind is
    /// left as "" and primary as true.
    /// </summary>
    private static bool TryResolveArtifactKind(string path, out string kind, out bool primary)
    {
        var fileName = Path.GetFileName(path);
        kind = "";
        primary = true;
        if (fileName.StartsWith("NextUI-Gateway-macos-", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            kind = "zip";
            return true;
        }

        if (fileName.StartsWith("NextUI-Gateway-windows-", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".msix", StringComparison.OrdinalIgnoreCase))
        {
            kind = "msix";
            return true;
        }

        if (fileName.StartsWith("NextUI-Gateway-windows-", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            kind = "zip";
            return true;
        }

        if (fileName.StartsWith("NextUI-Gateway-linux-", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            kind = "tar.gz";
            return true;
        }

        // Package names use a lowercase prefix: an underscore after "gateway" for .deb and a
        // hyphen for .rpm.
        if (fileName.StartsWith("nextui-gateway_", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".deb", StringComparison.OrdinalIgnoreCase))
        {
            kind = "deb";
            return true;
        }

        if (fileName.StartsWith("nextui-gateway-", StringComparison.OrdinalIgnoreCase) &&
            fileName.EndsWith(".rpm", StringComparison.OrdinalIgnoreCase))
        {
            kind = "rpm";
            return true;
        }

        // Fixed-name helper files are reported as non-primary.
        if (string.Equals(fileName, "Install-NextUI-Gateway-windows.ps1", StringComparison.OrdinalIgnoreCase))
        {
            kind = "install-script";
            primary = false;
            return true;
        }

        if (string.Equals(fileName, "NextUI-Gateway-windows.cer", StringComparison.OrdinalIgnoreCase))
        {
            kind = "certificate";
            primary = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The text after the first hyphen is taken. "linux-x64" gives "x64", "linux-musl-x64" gives
    /// "musl-x64", and an identifier with no hyphen or only a trailing one, such as "win-", is
    /// returned whole.
    /// </summary>
    private static string ResolveArchitecture(string runtimeIdentifier)
    {
        var separatorIndex = runtimeIdentifier.IndexOf('-', StringComparison.Ordinal);
        return separatorIndex < 0 || separatorIndex == runtimeIdentifier.Length - 1
            ? runtimeIdentifier
            : runtimeIdentifier[(separatorIndex + 1)..];
    }

    /// <summary>
    /// Trailing slashes on the base are trimmed so exactly one slash joins it to the relative path.
    /// The relative path is appended unescaped.
    /// </summary>
    private static string BuildUrl(string? baseUrl, string relativePath)
    {
        return string.IsNullOrWhiteSpace(baseUrl)
            ? relativePath
            : baseUrl.TrimEnd('/') + "/" + relativePath;
    }

    private static string NormalizePath(string path)
    {
        // Both separators are replaced so the manifest uses '/' on every OS. On Unix both are
        // already '/', so this changes nothing.
        return path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
    }

    private static string ComputeSha256(string path)
    {
        // The whole file is streamed through SHA-256 and rendered as 64 lowercase hex characters.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Rank 99 only matters for platforms outside the three that discovery produces.
    /// </summary>
    private static int ResolvePlatformOrder(string platform)
    {
        return platform switch
        {
            "macos" => 0,
            "windows" => 1,
            "linux" => 2,
            _ => 99
        };
    }

    private static int ResolveKindOrder(string kind)
    {
        // The archive kinds share rank 0, so for one runtime the .msix and .zip are ordered by
        // file name, followed by deb, rpm, the install script and the certificate.
        return kind switch
        {
            "zip" => 0,
            "msix" => 0,
            "tar.gz" => 0,
            "deb" => 1,
            "rpm" => 2,
            "install-script" => 90,
            "certificate" => 91,
            _ => 99
        };
    }
}

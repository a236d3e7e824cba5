using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Nx.Engine;

namespace Nx.Deploy;

/// <summary>Builds, writes, reads and compares the metadata of a release.</summary>
internal static class DeployMetadataManager
{
    /// <summary>
    /// The directory hash skips this name, and the remote status query looks for it under the
    /// current link and under shared/. Renaming it changes both.
    /// </summary>
    public const string FileName = ".nextui-deploy.json";

    /// <summary>
    /// Both option sets use the Web defaults, so names are written in camelCase and read
    /// case-insensitively. They must stay in step for the remote file to read back.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);

    public static DeployMetadata Create(NxContext context, string targetName, string environmentName, string projectPath, string hash, string releaseId)
    {
        var git = Shell.Run("git", ["rev-parse", "--short", "HEAD"], context.RootDirectory, silent: true, timeout: TimeSpan.FromSeconds(10));
        return new DeployMetadata
        {
            TargetName = targetName,
            EnvironmentName = environmentName,
            ProjectPath = projectPath,
            ReleaseId = releaseId,
            DisplayVersion = ResolveDisplayVersion(context.RootDirectory),
            GitShortSha = git.ExitCode == 0 && !string.IsNullOrWhiteSpace(git.Output) ? git.Output.Trim() : null,
            Hash = hash,
            BuiltAtUtc = DateTimeOffset.UtcNow
        };
    }

    public static void Write(string directory, DeployMetadata metadata)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, FileName), JsonSerializer.Serialize(metadata, WriteOptions));
    }

    /// <summary>
    /// SHA-256 over every file (but the metadata file) in ordinal order of its '/' path, feeding
    /// the path and the bytes; upper-case hex. The same tree always gives the same hash.
    /// </summary>
    public static string ComputeDirectoryHash(string directory)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(file => (File: file, Relative: Path.GetRelativePath(directory, file).Replace('\\', '/')))
            .Where(x => x.Relative != FileName)
            .OrderBy(x => x.Relative, StringComparer.Ordinal);
        foreach (var (file, relative) in files)
        {
            // The path goes in before the file's bytes, ended by a newline. A renamed or moved
            // file therefore changes the hash even when its content does not.
            sha.AppendData(Encoding.UTF8.GetBytes(relative + "\n"));
            sha.AppendData(File.ReadAllBytes(file));
        }
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>The Version (else VersionPrefix) of Directory.Build.props at the root; 0.0.0 when absent.</summary>
    public static string ResolveDisplayVersion(string rootDirectory)
    {
        var props = Path.Combine(rootDirectory, "Directory.Build.props");
        if (!File.Exists(props)) return "0.0.0";
        try
        {
            var elements = XDocument.Load(props).Descendants().ToList();
            // The first matching element anywhere wins, including one in a conditional group. A
            // Version element that is empty trims to "" rather than null, so VersionPrefix is not
            // consulted and the result is 0.0.0.
            var version = elements.FirstOrDefault(e => e.Name.LocalName == "Version")?.Value.Trim()
                ?? elements.FirstOrDefault(e => e.Name.LocalName == "VersionPrefix")?.Value.Trim();
            return string.IsNullOrWhiteSpace(version) ? "0.0.0" : version;
        }
        catch (System.Xml.XmlException)
        {
            // Only malformed XML falls back here; other load errors propagate.
            return "0.0.0";
        }
    }

    public static DeployMetadata? TryReadFromJson(string? json)
    {
        // A remote host with no metadata file returns empty output, which yields null here and so
        // an Initial decision.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // The JSON literal null also deserializes to null.
            return JsonSerializer.Deserialize<DeployMetadata>(json, ReadOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// No remote release is Initial; the same hash is NoChange; otherwise the versions decide
    /// between Upgrade, Downgrade and Rebuild (equal or unreadable).
    /// </summary>
    public static DeployChangeDecision Compare(DeployMetadata local, DeployMetadata? remote)
    {
        if (remote == null) return new DeployChangeDecision(DeployChangeKind.Initial, $"首次部署 {local.DisplayVersion}");
        // Case is ignored, so an upper-case hex hash matches a lower-case one. Two dry-run builds
        // also match each other.
        if (string.Equals(local.Hash, remote.Hash, StringComparison.OrdinalIgnoreCase))
        {
            return new DeployChangeDecision(DeployChangeKind.NoChange, $"远端已是相同构建 ({remote.ReleaseId})");
        }

        var description = $"{remote.DisplayVersion} -> {local.DisplayVersion}";
        var localVersion = ParseVersion(local.DisplayVersion);
        var remoteVersion = ParseVersion(remote.DisplayVersion);
        // Version treats 1.2 and 1.2.0 as different, with 1.2 lower, so that pair counts as an
        // upgrade rather than a rebuild.
        if (localVersion == null || remoteVersion == null || localVersion == remoteVersion)
        {
            return new DeployChangeDecision(DeployChangeKind.Rebuild, description);
        }
        return new DeployChangeDecision(localVersion > remoteVersion ? DeployChangeKind.Upgrade : DeployChangeKind.Downgrade, description);
    }

    private static Version? ParseVersion(string? displayVersion)
    {
        // Only the part before the first '-' or '+' is parsed. For example, 1.2.3-beta+5 becomes
        // 1.2.3. A single number such as 1 fails Version.TryParse and gives null, so Compare
        // answers Rebuild.
        var core = (displayVersion ?? "").Split('-', '+')[0].Trim();
        return Version.TryParse(core, out var version) ? version : null;
    }
}

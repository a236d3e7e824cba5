using System.Security.Cryptography;
using System.Text;

namespace Nx.Engine;

public enum DocDriftStatus
{
    UpToDate,
    PinnedNewerAvailable,
    FloatingBehind,
    Tampered
}

public sealed record DocCheckResult(DocDriftStatus Status, string LockVersion, string EmbeddedVersion, string? OffendingFile);

public sealed record DocSyncOutcome(string BundleId, string Version, string Hash, IReadOnlyList<string> ManagedWritten,
    IReadOnlyList<string> Scaffolded, bool Changed);

/// <summary>
/// Mirrors a bundle into a project: the managed folder is made equal to the bundle's files, and
/// the owned folder gets the scaffold once and is never touched again.
/// </summary>
public static class DocSyncEngine
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static DocSyncOutcome Sync(string root, DocBundleManifest manifest, IReadOnlyDictionary<string, string> files, string projectName, bool preview)
    {
        var managedDir = Path.Combine(root, manifest.ManagedSubdir);
        var managedPrefix = manifest.ManagedSubdir.TrimEnd('/') + "/";
        var written = new List<string>();
        var onDisk = ReadTree(managedDir);

        foreach (var (rel, text) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            if (onDisk.TryGetValue(rel, out var current) && current == text) continue;
            written.Add(managedPrefix + rel);
            if (!preview) WriteFile(Path.Combine(managedDir, rel), text);
        }
        foreach (var rel in onDisk.Keys.Where(k => !files.ContainsKey(k)).Order(StringComparer.Ordinal))
        {
            written.Add(managedPrefix + rel);
            if (!preview) File.Delete(Path.Combine(managedDir, rel));
        }

        var scaffolded = new List<string>();
        if (!string.IsNullOrWhiteSpace(manifest.OwnedSubdir) && !Directory.Exists(Path.Combine(root, manifest.OwnedSubdir)))
        {
            var ownedPrefix = manifest.OwnedSubdir.TrimEnd('/') + "/";
            foreach (var (rel, text) in DocBundleLoader.LoadScaffoldFiles(manifest.Id))
            {
                scaffolded.Add(ownedPrefix + rel);
                if (!preview) WriteFile(Path.Combine(root, manifest.OwnedSubdir, rel), text.Replace("{{projectName}}", projectName));
            }
        }

        return new DocSyncOutcome(manifest.Id, manifest.Version, HashFiles(files), written, scaffolded, written.Count + scaffolded.Count > 0);
    }

    /// <summary>
    /// Read-only drift check: a recorded hash that differs from the tree on disk is Tampered; then
    /// equal versions are UpToDate, a pin behind the embedded version is PinnedNewerAvailable, and
    /// a floating entry behind it is FloatingBehind. An empty recorded hash skips the tamper test.
    /// </summary>
    public static DocCheckResult Check(string root, DocBundleManifest manifest, IReadOnlyDictionary<string, string> files, DocsLockEntry entry)
    {
        var onDisk = ReadTree(Path.Combine(root, manifest.ManagedSubdir));
        var sameVersion = SemVer.Compare(entry.Version, manifest.Version) == 0;
        if (!string.IsNullOrEmpty(entry.Hash) && !string.Equals(entry.Hash, HashFiles(onDisk), StringComparison.OrdinalIgnoreCase))
        {
            string? offending = manifest.ManagedSubdir;
            if (sameVersion)
            {
                offending = files.Keys.Concat(onDisk.Keys).Distinct().Order(StringComparer.Ordinal)
                    .FirstOrDefault(rel => !files.TryGetValue(rel, out var expected) || !onDisk.TryGetValue(rel, out var actual) || expected != actual)
                    ?? manifest.ManagedSubdir;
            }
            return new DocCheckResult(DocDriftStatus.Tampered, entry.Version, manifest.Version, offending);
        }

        var status = sameVersion ? DocDriftStatus.UpToDate
            : entry.IsPinned ? DocDriftStatus.PinnedNewerAvailable
            : DocDriftStatus.FloatingBehind;
        return new DocCheckResult(status, entry.Version, manifest.Version, null);
    }

    /// <summary>The tree hash of path → text: each text's lowercase SHA-256 hex, combined by DocHash.TreeHash.</summary>
    internal static string HashFiles(IReadOnlyDictionary<string, string> files) =>
        DocHash.TreeHash(files.Select(f => new KeyValuePair<string, string>(f.Key, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))))));

    private static Dictionary<string, string> ReadTree(string dir)
    {
        var tree = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(dir)) return tree;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            tree[Path.GetRelativePath(dir, file).Replace('\\', '/')] = File.ReadAllText(file, Encoding.UTF8);
        }
        return tree;
    }

    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, Utf8NoBom);
    }
}

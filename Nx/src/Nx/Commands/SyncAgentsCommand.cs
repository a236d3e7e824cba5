using System.Text;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

/// <summary>
/// The agents bundle: docs/agents/ plus a stamped block in AGENTS.md that lists them. The stamp is
/// the tree hash of the embedded agent files, so an older block shows as stale.
/// </summary>
public static class SyncAgentsCommand
{
    public enum StalenessStatus
    {
        UpToDate,
        Stale,
        NotApplied
    }

    private const string BeginPrefix = "<!-- BEGIN NEXTUI-AGENTS hash=";
    private const string BeginSuffix = " (由 nx sync 自动管理，请勿手改) -->";
    private const string EndMarker = "<!-- END NEXTUI-AGENTS -->";

    /// <summary>Compares the stamp in AGENTS.md with the embedded agent files; no block or no bundle is NotApplied.</summary>
    public static StalenessStatus IsStale(string root, out string? stampedHash, out string? block)
    {
        var path = Path.Combine(root, "AGENTS.md");
        stampedHash = ReadStampedHash(path);
        block = null;
        if (stampedHash == null) return StalenessStatus.NotApplied;
        var raw = File.ReadAllText(path).Replace("\r\n", "\n");
        var begin = raw.IndexOf(BeginPrefix, StringComparison.Ordinal);
        var end = raw.IndexOf(EndMarker, begin, StringComparison.Ordinal);
        block = end > begin ? raw[begin..(end + EndMarker.Length)] : raw[begin..];
        var files = DocBundleLoader.LoadBundleFiles("agents");
        if (files.Count == 0) return StalenessStatus.NotApplied;
        return stampedHash == DocSyncEngine.HashFiles(files) ? StalenessStatus.UpToDate : StalenessStatus.Stale;
    }

    /// <summary>The hash in the agents block's BEGIN marker; null when the file or the marker is missing.</summary>
    public static string? ReadStampedHash(string agentsMdPath)
    {
        if (!File.Exists(agentsMdPath)) return null;
        var raw = File.ReadAllText(agentsMdPath);
        var begin = raw.IndexOf(BeginPrefix, StringComparison.Ordinal);
        if (begin < 0) return null;
        var start = begin + BeginPrefix.Length;
        var stop = start;
        while (stop < raw.Length && !char.IsWhiteSpace(raw[stop])) stop++;
        return raw[start..stop];
    }

    /// <summary>Writes docs/agents/ and the stamped AGENTS.md block, leaving text outside the block alone.</summary>
    public static void RunSync(string root, IAnsiConsole? console, IReadOnlyDictionary<string, string> files)
    {
        var utf8 = new UTF8Encoding(false);
        foreach (var (rel, text) in files)
        {
            var target = Path.Combine(root, "docs", "agents", rel);
            if (File.Exists(target) && File.ReadAllText(target) == text) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, text, utf8);
        }

        var hash = DocSyncEngine.HashFiles(files);
        var body = new StringBuilder("## NextUI agent 规则\n\n");
        foreach (var (rel, text) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var title = text.Replace("\r\n", "\n").Split('\n').FirstOrDefault(l => l.StartsWith("# "))?[2..].Trim() ?? rel;
            body.Append("- `docs/agents/").Append(rel).Append("` — ").Append(title).Append('\n');
        }
        var region = $"{BeginPrefix}{hash}{BeginSuffix}\n{body}{EndMarker}";

        var path = Path.Combine(root, "AGENTS.md");
        var raw = File.Exists(path) ? File.ReadAllText(path).Replace("\r\n", "\n").Replace("\r", "\n") : "";
        var begin = raw.IndexOf(BeginPrefix, StringComparison.Ordinal);
        var end = begin >= 0 ? raw.IndexOf(EndMarker, begin, StringComparison.Ordinal) : -1;
        var updated = begin >= 0 && end > begin
            ? raw[..begin] + region + raw[(end + EndMarker.Length)..]
            : raw.Length == 0 ? region + "\n" : raw.TrimEnd('\n') + "\n\n" + region + "\n";
        if (updated != raw) File.WriteAllText(path, updated, utf8);
        console?.MarkupLine($"AGENTS.md: agents 规则块 (hash={hash})");
    }
}

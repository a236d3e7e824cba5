using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Nx.Engine;

/// <summary>
/// .nextui/docs.lock: the doc bundles a project subscribes to, with the version and tree hash last
/// synced. The default floating mode is left out of the file.
/// </summary>
public sealed class DocsLock
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Type != typeof(DocsLockEntry)) return;
                    var mode = info.Properties.First(p => p.Name == "mode");
                    mode.ShouldSerialize = (entry, _) => !string.Equals(((DocsLockEntry)entry).Mode, "floating", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    };

    public Dictionary<string, DocsLockEntry> Bundles { get; set; } = new(StringComparer.Ordinal);

    public static string GetPath(string root) => Path.Combine(root, ".nextui", "docs.lock");

    /// <summary>The lock at root/.nextui/docs.lock; an absent file is an empty lock.</summary>
    public static DocsLock Load(string root)
    {
        var path = GetPath(root);
        if (!File.Exists(path)) return new DocsLock();
        var loaded = JsonSerializer.Deserialize<DocsLock>(File.ReadAllText(path), ReadOptions) ?? new DocsLock();
        loaded.Bundles = new Dictionary<string, DocsLockEntry>(loaded.Bundles ?? new(), StringComparer.Ordinal);
        return loaded;
    }

    public DocsLockEntry GetOrAdd(string id)
    {
        if (!Bundles.TryGetValue(id, out var entry))
        {
            entry = new DocsLockEntry();
            Bundles[id] = entry;
        }
        return entry;
    }

    public bool IsSubscribed(string id) => Bundles.ContainsKey(id);

    public void Save(string root)
    {
        var path = GetPath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, WriteOptions) + "\n");
    }
}

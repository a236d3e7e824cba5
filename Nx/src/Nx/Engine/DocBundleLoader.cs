using System.Reflection;
using System.Text.Json;

namespace Nx.Engine;

/// <summary>
/// Reads the doc bundles embedded in nx: doc-bundles/&lt;id&gt;/nx-doc.json, its docs/ files (the
/// managed tree) and its scaffold/ files (written once into the project's own folder).
/// </summary>
public static class DocBundleLoader
{
    private const string Prefix = "doc-bundles/";
    private static readonly Assembly Assembly = typeof(DocBundleLoader).Assembly;

    /// <summary>Resource names with '/' separators, mapped to the names as stored.</summary>
    private static readonly Lazy<Dictionary<string, string>> Resources = new(() =>
        Assembly.GetManifestResourceNames()
            .Where(name => name.Replace('\\', '/').StartsWith(Prefix, StringComparison.Ordinal))
            .ToDictionary(name => name.Replace('\\', '/'), name => name, StringComparer.Ordinal));

    public static DocBundleManifest? LoadManifest(string id)
    {
        var text = Read($"{Prefix}{id}/nx-doc.json");
        return text == null ? null : JsonSerializer.Deserialize<DocBundleManifest>(text);
    }

    public static IEnumerable<string> DiscoverBundleIds() =>
        Resources.Value.Keys
            .Where(name => name.EndsWith("/nx-doc.json", StringComparison.Ordinal) && name.Count(c => c == '/') == 2)
            .Select(name => name[Prefix.Length..name.LastIndexOf('/')])
            .Order(StringComparer.Ordinal);

    /// <summary>The bundle's docs/ files: path under docs/ → text; empty for an unknown id.</summary>
    public static IReadOnlyDictionary<string, string> LoadBundleFiles(string id) => LoadTree(id, "docs");

    internal static IReadOnlyDictionary<string, string> LoadScaffoldFiles(string id) => LoadTree(id, "scaffold");

    private static IReadOnlyDictionary<string, string> LoadTree(string id, string folder)
    {
        var prefix = $"{Prefix}{id}/{folder}/";
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in Resources.Value.Keys.Where(n => n.StartsWith(prefix, StringComparison.Ordinal)))
        {
            files[name[prefix.Length..]] = Read(name)!;
        }
        return files;
    }

    private static string? Read(string name)
    {
        if (!Resources.Value.TryGetValue(name, out var stored)) return null;
        using var stream = Assembly.GetManifestResourceStream(stored)!;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

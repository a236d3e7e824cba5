using System.Reflection;
using Nx.Engine;

namespace Nx.Docs;

/// <summary>
/// The NextUI docs that ship inside nx as resources named nextui-docs/&lt;path&gt;.md, rendered into
/// a cache folder per nx version.
/// </summary>
public class NextUIDocsProvider
{
    private const string Prefix = "nextui-docs/";
    private static readonly Assembly Assembly = typeof(NextUIDocsProvider).Assembly;

    /// <summary>
    /// The folder name carries the assembly version, so each nx build gets its own cache, and
    /// IsCacheValid can get by with checking that index.html exists.
    /// </summary>
    public static string CacheDirectory => Path.Combine(DocEngine.CacheRootDirectory, $"nextui-{Assembly.GetName().Version}");

    /// <summary>
    /// Resource names may be stored with '\' separators, so they are normalized before the prefix
    /// test. DocInfo.Path is the part after the prefix, for example "nextui-docs/a/b.md" gives
    /// "a/b.md".
    /// </summary>
    public IEnumerable<DocInfo> ListDocs() =>
        Assembly.GetManifestResourceNames()
            .Select(name => (Resource: name, Path: name.Replace('\\', '/')))
            .Where(x => x.Path.StartsWith(Prefix, StringComparison.Ordinal) && x.Path.EndsWith(".md", StringComparison.Ordinal))
            .Select(x => DocEngine.CreateInfo(x.Path[Prefix.Length..], Read(x.Resource) ?? ""))
            .OrderBy(doc => doc.Path, StringComparer.Ordinal)
            .ToList();

    public DocInfo? FindDoc(string name) => DocEngine.Find(ListDocs(), name);

    /// <summary>
    /// Returns null when no resource matches the doc's path.
    /// </summary>
    public string? ReadContent(DocInfo doc) =>
        Read(Assembly.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == Prefix + doc.Path));

    public string GetOrGenerateIndex()
    {
        if (!IsCacheValid()) GenerateAllDocs();
        return Path.Combine(CacheDirectory, "index.html");
    }

    public void GenerateAllDocs() => DocEngine.WriteSite(CacheDirectory, "NextUI 文档", ListDocs(), ReadContent);

    public bool IsCacheValid() => File.Exists(Path.Combine(CacheDirectory, "index.html"));

    public void ClearCache()
    {
        if (Directory.Exists(CacheDirectory)) Directory.Delete(CacheDirectory, true);
    }

    private static string? Read(string? resource)
    {
        if (resource == null) return null;
        using var stream = Assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

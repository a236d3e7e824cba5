using System.Net;
using System.Text;
using Markdig;
using Nx.Commands;
using Nx.Docs;

namespace Nx.Engine;

/// <summary>
/// The project's own docs: the *.md files under docs/ (or nx.json docs.directories), rendered to
/// HTML pages in a per-project cache folder.
/// </summary>
public class DocEngine
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    private readonly NxContext _context;

    public DocEngine(NxContext context)
    {
        _context = context;
    }

    public static string CacheRootDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".nx", "doc-cache");

    public string CacheDirectory => Path.Combine(CacheRootDirectory, $"local-{DocHash.Sha8(_context.RootDirectory)}");

    public IEnumerable<DocInfo> ListDocs()
    {
        var directories = _context.Config.Docs?.Directories is { Count: > 0 } configured ? configured : ["docs"];
        return directories
            .Select(dir => Path.Combine(_context.RootDirectory, dir))
            .Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*.md", SearchOption.AllDirectories))
            .Select(file => CreateInfo(_context.GetRelativePath(file).Replace('\\', '/'), File.ReadAllText(file)))
            .OrderBy(doc => doc.Path, StringComparer.Ordinal)
            .ToList();
    }

    public DocInfo? FindDoc(string name) => Find(ListDocs(), name);

    public string ReadContent(DocInfo doc) => File.ReadAllText(Path.Combine(_context.RootDirectory, doc.Path));

    /// <summary>The index page path; every page is rendered again when the index is missing or older than a doc.</summary>
    public string GetOrGenerateIndex()
    {
        var docs = ListDocs().ToList();
        var index = Path.Combine(CacheDirectory, "index.html");
        var stale = !File.Exists(index) || docs.Any(doc => File.GetLastWriteTimeUtc(Path.Combine(_context.RootDirectory, doc.Path)) > File.GetLastWriteTimeUtc(index));
        if (stale) WriteSite(CacheDirectory, $"{_context.Config.Name} 文档", docs, ReadContent);
        return index;
    }

    public string ConvertToHtml(string markdown, string title) => RenderPage(markdown, title);

    public bool IsCacheValid() => File.Exists(Path.Combine(CacheDirectory, "index.html"));

    public void ClearCache()
    {
        if (Directory.Exists(CacheDirectory)) Directory.Delete(CacheDirectory, true);
    }

    /// <summary>Bytes and files under the whole cache root, and its top-level folders (one per project or NextUI version).</summary>
    public (long Size, int Count, List<string> Versions) GetCacheInfo()
    {
        if (!Directory.Exists(CacheRootDirectory)) return (0, 0, []);
        var files = Directory.EnumerateFiles(CacheRootDirectory, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
        var versions = Directory.GetDirectories(CacheRootDirectory).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToList();
        return (files.Sum(f => f.Length), files.Count, versions);
    }

    public static void ClearAllCache()
    {
        if (Directory.Exists(CacheRootDirectory)) Directory.Delete(CacheRootDirectory, true);
    }

    /// <summary>Title is the first "# " line; Summary the first other non-blank line that is not a heading.</summary>
    internal static DocInfo CreateInfo(string path, string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).ToList();
        return new DocInfo
        {
            Path = path,
            Title = lines.FirstOrDefault(l => l.StartsWith("# "))?[2..].Trim(),
            Summary = lines.FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'))
        };
    }

    /// <summary>Matches the path, the path without .md, then the file name, ignoring case and reading '\' as '/'.</summary>
    internal static DocInfo? Find(IEnumerable<DocInfo> docs, string name)
    {
        var wanted = name.Replace('\\', '/');
        var list = docs.ToList();
        return list.FirstOrDefault(d => string.Equals(d.Path, wanted, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(d => string.Equals(Path.ChangeExtension(d.Path, null), wanted, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(d => string.Equals(d.Name, wanted, StringComparison.OrdinalIgnoreCase));
    }

    internal static string RenderPage(string markdown, string title) => $$"""
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <title>{{WebUtility.HtmlEncode(title)}}</title>
        <style>body{font-family:sans-serif;max-width:60em;margin:2em auto;padding:0 1em;line-height:1.5}pre{background:#f4f4f4;padding:1em;overflow:auto}code{font-family:monospace}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:.3em .6em}</style>
        </head>
        <body>
        {{Markdown.ToHtml(markdown, Pipeline)}}
        </body>
        </html>
        """;

    /// <summary>Writes one page per doc (named by DocCommand.SanitizePathName) and an index linking them.</summary>
    internal static void WriteSite(string directory, string title, IEnumerable<DocInfo> docs, Func<DocInfo, string?> read)
    {
        Directory.CreateDirectory(directory);
        var index = new StringBuilder($"# {title}\n\n");
        foreach (var doc in docs)
        {
            var content = read(doc);
            if (content == null) continue;
            var file = DocCommand.SanitizePathName(doc.Name) + ".html";
            File.WriteAllText(Path.Combine(directory, file), RenderPage(content, doc.DisplayTitle));
            index.Append($"- [{doc.DisplayTitle}]({file}) — `{doc.Path}`\n");
        }
        File.WriteAllText(Path.Combine(directory, "index.html"), RenderPage(index.ToString(), title));
    }
}

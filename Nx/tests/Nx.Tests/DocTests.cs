/*
 * Exercises nx doc end to end, with every call going through NxRunner.Run and an environment that
 * redirects HOME and PATH. Project builds a small Markdown project and returns that environment.
 * Opened reads back the pages handed to xdg-open. Tests that open more than once delete the log
 * between calls, so each Opened(...).Single() sees exactly one entry. The cache tests depend on
 * the order of their open and clear calls, because every cache lives under the project's own home
 * folder.
 */
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

/// <summary>nx doc with a private HOME (the cache) and an xdg-open on PATH that records what it is asked to open.</summary>
public class DocTests
{
    /// <summary>
    /// The guide contains a heading, a subheading, a bullet and a fenced bash block, so view can
    /// check how each is rendered. notes.md sits one folder deeper to show that local listing
    /// recurses. The tuple returns the root, the environment to pass to Run, and the log path.
    /// </summary>
    private static (string Root, Dictionary<string, string> Env, string Log) Project()
    {
        var root = TempDir();
        Write(root, "docs/guide.md", "# Guide\nSome text.\n\n## Steps\n\n- one\n\n```bash\necho hi\n```\n");
        Write(root, "docs/more/notes.md", "# Notes\nMore.\n");
        var bin = Path.Combine(root, "bin-standin");
        Directory.CreateDirectory(bin);
        // The bin folder goes first on PATH below, so nx finds this xdg-open link to the repo's
        // record-browser script ahead of any system one.
        File.CreateSymbolicLink(Path.Combine(bin, "xdg-open"), Path.Combine(RepoRoot, "stubs/record-browser"));
        // A fresh home per project gives each test its own HOME/.nx/doc-cache, which is the path
        // the cache report is checked against.
        Directory.CreateDirectory(Path.Combine(root, "home"));
        var log = Path.Combine(root, "opened.log");
        var env = new Dictionary<string, string>
        {
            ["HOME"] = Path.Combine(root, "home"),
            ["PATH"] = $"{bin}:{Environment.GetEnvironmentVariable("PATH")}",
            ["BROWSER_LOG"] = log
        };
        return (root, env, log);
    }

    private static string[] Opened(string log)
    {
        // The page may be handed to the opener after nx returns, so this waits up to 40 × 100 ms =
        // 4 s for the log to appear. It then waits 200 ms more to let the write finish. If the log
        // never appears, ReadAllLines throws and the test fails.
        for (var i = 0; i < 40 && !File.Exists(log); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllLines(log);
    }

    [Fact]
    public void Doc_prints_usage_and_lists_nextui_and_local_docs()
    {
        var (root, env, _) = Project();
        // The bare command prints usage mentioning the local flag. The built-in list shows name │
        // title │ category rows and a total of 3.
        Assert.Contains("nx doc list -l", Run(root, env, "doc").Output);
        var list = Run(root, env, "doc", "list");
        Assert.True(list.Has("README │ NextUI 概览 │ 概览") && list.Has("sx-button │ SxButton 按钮 │ 组件") && list.Has("getting-started │ 快速开始 │ 文档"), list.Output);
        Assert.True(list.Has("共 3 个文档"));
        var local = Run(root, env, "doc", "list", "-l");
        // With -l, names come from file names under docs/ and the third column is the relative
        // path.
        Assert.True(local.Has("guide │ Guide │ docs/guide.md") && local.Has("notes │ Notes │ docs/more/notes.md"), local.Output);
        // A new empty directory has no docs/, so local listing reports that nothing was found.
        Assert.Contains("未找到本地文档。", Run(TempDir(), env, "doc", "list", "-l").Output);
    }

    [Fact]
    public void Doc_view_renders_a_page_and_rejects_unknown_names()
    {
        var (root, env, _) = Project();
        // With -l the name is looked up among local docs. The rendered page shows its path, turns
        // "- one" into "• one" and keeps the code block's text.
        var local = Run(root, env, "doc", "view", "guide", "-l");
        Assert.True(local.Has("路径: docs/guide.md") && local.Has("• one") && local.Has("echo hi"), local.Output);
        // Without -l, built-in pages can be addressed by a category-qualified name.
        Assert.True(Run(root, env, "doc", "view", "components/sx-button").Has("SxButton 按钮 - NextUI"));
        Assert.Contains("未找到文档: x", Run(root, env, "doc", "view", "x", "-l").Output);
    }

    [Fact]
    public void Doc_open_and_html_render_into_the_cache_and_hand_the_page_to_the_browser()
    {
        var (root, env, log) = Project();
        Assert.Contains("已在浏览器中打开: Guide", Run(root, env, "doc", "open", "guide", "-l").Output);
        var page = Opened(log).Single();
        // Local pages go to a local-<8 hex digits> folder under the cache in the private home. The
        // file must hold real HTML built from the "# Guide" heading.
        Assert.Matches(@"/home/\.nx/doc-cache/local-[0-9a-f]{8}/guide\.html$", page);
        Assert.Contains("<h1", File.ReadAllText(page));
        File.Delete(log);
        Run(root, env, "doc", "html", "sx-button");
        // Built-in pages are cached in a separate versioned folder.
        Assert.EndsWith("/nextui-1.4.0.0/sx-button.html", Opened(log).Single());
        File.Delete(log);
        // With no name, open hands over the index page, which links to every built-in page,
        // sx-button.html among them.
        Run(root, env, "doc", "open");
        var index = Opened(log).Single();
        Assert.Contains("sx-button.html", File.ReadAllText(index));
    }

    [Fact]
    public void Doc_cache_and_clear_report_and_remove_the_cache()
    {
        var (root, env, _) = Project();
        Assert.Contains("没有文档缓存。", Run(root, env, "doc", "cache").Output);
        Run(root, env, "doc", "open", "guide", "-l");
        Run(root, env, "doc", "open");
        var cache = Run(root, env, "doc", "cache");
        Assert.True(cache.Has("文档缓存信息") && cache.Has(Path.Combine(root, "home/.nx/doc-cache")) && cache.Has("nextui-1.4.0.0"), cache.Output);
        // A plain clear removes only the built-in cache, so a second clear finds nothing. The open
        // after it rebuilds that cache so the later --all has something to remove.
        Assert.Contains("已清除 NextUI 文档缓存。", Run(root, env, "doc", "clear").Output);
        Assert.Contains("NextUI 文档没有缓存需要清除。", Run(root, env, "doc", "clear").Output);
        Run(root, env, "doc", "open");
        Assert.Contains("已清除当前项目的文档缓存。", Run(root, env, "doc", "clear", "-l").Output);
        Assert.Contains("已清除所有缓存:", Run(root, env, "doc", "clear", "--all").Output);
        Assert.Contains("没有文档缓存。", Run(root, env, "doc", "cache").Output);
    }

    [Fact]
    public void Local_pages_are_reused_until_a_doc_is_newer_than_the_index()
    {
        var (root, env, log) = Project();
        // Back-dating the docs 20 minutes makes them clearly older than the index built next, so
        // file-time resolution cannot make them look newer.
        foreach (var doc in Directory.GetFiles(Path.Combine(root, "docs"), "*.md", SearchOption.AllDirectories))
            File.SetLastWriteTimeUtc(doc, DateTime.UtcNow.AddMinutes(-20));
        Run(root, env, "doc", "open", "guide", "-l");
        var page = Opened(log).Single();
        // The index is written beside the page in the same local cache folder.
        var index = Path.Combine(Path.GetDirectoryName(page)!, "index.html");
        var built = File.GetLastWriteTimeUtc(index);
        // The short pause means any rebuild would have to produce a later write time than built.
        Thread.Sleep(50);
        Run(root, env, "doc", "open", "notes", "-l");
        // Opening another page while no doc is newer reuses the existing index untouched.
        Assert.Equal(built, File.GetLastWriteTimeUtc(index));

        // Rewriting guide.md gives it the current time, newer than the index. The next open
        // therefore rebuilds both the index and the page.
        File.WriteAllText(Path.Combine(root, "docs/guide.md"), "# Guide 2\n");
        Run(root, env, "doc", "open", "guide", "-l");
        Assert.True(File.GetLastWriteTimeUtc(index) > built);
        Assert.Contains("Guide 2", File.ReadAllText(page));
    }
}

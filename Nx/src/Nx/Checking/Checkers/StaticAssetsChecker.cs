/*
 * Finds every wwwroot folder under the project root and reports warnings or informational results
 * about its static assets, but only when the context marks the project as a NextUI app. CheckAsync
 * gets the folders from FindWwwrootDirectories, which walks subdirectories recursively through
 * EnumerateWwwroot and skips build, package and source-control folders. For each folder it reads
 * index.html to look for a style reference and a base href. In verbose mode it also counts the
 * files in the css and js folders. Results are built synchronously and returned as an already
 * completed task.
 */
using Nx.Checking;

namespace Nx.Checking.Checkers;

/// <summary>
/// Checks static assets configuration in NextUI applications
/// </summary>
public class StaticAssetsChecker : IProjectChecker
{
    public string Id => "NX-ASSET-001";
    public string Name => "静态资源检查";
    public string Description => "检查 wwwroot 配置是否正确";

    public bool IsApplicable(CheckContext context)
    {
        // Check if this is a NextUI app
        return context.NxContext.IsNextUIApp;
    }

    public Task<IEnumerable<CheckResult>> CheckAsync(CheckContext context)
    {
        var results = new List<CheckResult>();

        // Find all wwwroot directories
        var wwwrootDirs = FindWwwrootDirectories(context.NxContext.RootDirectory);

        // wwwrootDirs is a lazy iterator, so Any() starts one directory walk and the foreach below
        // repeats the whole walk from the beginning.
        if (!wwwrootDirs.Any())
        {
            results.Add(CheckResult.Warning(Id, Name, "未找到 wwwroot 目录",
                details: "Web 应用通常需要 wwwroot 目录存放静态资源",
                suggestion: "创建 wwwroot 目录并添加必要的静态资源"));
            return Task.FromResult<IEnumerable<CheckResult>>(results);
        }

        foreach (var wwwrootDir in wwwrootDirs)
        {
            var relativePath = context.NxContext.GetRelativePath(wwwrootDir);

            // Check index.html
            var indexHtml = Path.Combine(wwwrootDir, "index.html");
            if (File.Exists(indexHtml))
            {
                // Both checks below are plain substring tests on the raw file text, so a match
                // anywhere in the file, even inside a comment, counts as present.
                var content = File.ReadAllText(indexHtml);

                // Check for NextUI CSS - can be via _content/NextUI or _content/NextUI.Blazor
                if (!content.Contains("nextui", StringComparison.OrdinalIgnoreCase) &&
                    !content.Contains("_content/NextUI", StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(CheckResult.Warning(Id, Name, $"index.html 可能缺少 NextUI 样式引用: {relativePath}",
                        suggestion: "添加 <link href=\"_content/NextUI.Blazor/css/nextui.css\" rel=\"stylesheet\" />",
                        filePath: indexHtml));
                }
                else if (context.Verbose)
                {
                    results.Add(CheckResult.Ok(Id, Name, $"NextUI 样式引用正确: {relativePath}/index.html"));
                }

                // Check for base href
                if (!content.Contains("<base href"))
                {
                    // The base href test above is ordinal and case-sensitive, so markup written as
                    // "<BASE href" still produces this warning.
                    results.Add(CheckResult.Warning(Id, Name, $"index.html 缺少 <base href>: {relativePath}",
                        suggestion: "添加 <base href=\"/\" /> 到 <head> 中",
                        filePath: indexHtml));
                }
            }

            // Check css folder
            var cssDir = Path.Combine(wwwrootDir, "css");
            if (Directory.Exists(cssDir))
            {
                var cssFiles = Directory.GetFiles(cssDir, "*.css");
                if (context.Verbose)
                {
                    results.Add(CheckResult.Ok(Id, Name, $"CSS 目录: {relativePath}/css ({cssFiles.Length} 个文件)"));
                }
            }

            // Check js folder
            var jsDir = Path.Combine(wwwrootDir, "js");
            if (Directory.Exists(jsDir))
            {
                var jsFiles = Directory.GetFiles(jsDir, "*.js");
                if (context.Verbose)
                {
                    results.Add(CheckResult.Ok(Id, Name, $"JS 目录: {relativePath}/js ({jsFiles.Length} 个文件)"));
                }
            }
        }

        // The summary result is added only when nothing else was. For example, with Verbose off
        // and one wwwroot whose index.html passes both checks, the list is still empty here and
        // gets the single pass result.
        if (results.Count == 0)
        {
            results.Add(CheckResult.Ok(Id, Name, "静态资源配置检查通过"));
        }

        return Task.FromResult<IEnumerable<CheckResult>>(results);
    }

    /// <summary>
    /// The exclusion set is built once and shared by every level of the recursion.
    /// </summary>
    private IEnumerable<string> FindWwwrootDirectories(string rootDir)
    {
        var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bin", "obj", "node_modules", ".git", "packages"
        };

        return EnumerateWwwroot(rootDir, excludeDirs);
    }

    private IEnumerable<string> EnumerateWwwroot(string dir, HashSet<string> excludeDirs)
    {
        var wwwroot = Path.Combine(dir, "wwwroot");
        if (Directory.Exists(wwwroot))
        {
            yield return wwwroot;
        }

        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            var dirName = Path.GetFileName(subDir);
            // A folder named exactly "wwwroot" was already yielded above, so skipping it here
            // stops the walk from reporting wwwroot folders nested inside it.
            if (excludeDirs.Contains(dirName) || dirName == "wwwroot")
                continue;

            foreach (var result in EnumerateWwwroot(subDir, excludeDirs))
            {
                yield return result;
            }
        }
    }
}

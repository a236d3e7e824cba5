/*
 * Looks for directories named Resources, Locales or Localization below the root, warns about each
 * one holding no .resx or .json resource files, and in verbose mode lists file counts and language
 * codes parsed from file names. Afterwards it scans every Program.cs outside bin and obj folders
 * for a localization registration call and warns once if none matches. The directory sequence is
 * lazy and is walked again at each use.
 */
using System.Text.RegularExpressions;
using Nx.Checking;
using Nx.Engine;

namespace Nx.Checking.Checkers;

/// <summary>
/// 检查本地化资源配置
/// </summary>
public class LocalizationChecker : IProjectChecker
{
    public string Id => "NX-L10N-001";
    public string Name => "本地化配置检查";
    public string Description => "检查本地化配置是否正确";

    public bool IsApplicable(CheckContext context)
    {
        return context.NxContext.IsNextUIApp;
    }

    public Task<IEnumerable<CheckResult>> CheckAsync(CheckContext context)
    {
        var results = new List<CheckResult>();

        // 查找资源文件夹
        var resourceDirs = FindResourceDirectories(context.NxContext.RootDirectory);

        if (!resourceDirs.Any())
        {
            results.Add(CheckResult.Ok(Id, Name, "未使用本地化资源 (可选功能)"));
            return Task.FromResult<IEnumerable<CheckResult>>(results);
        }

        foreach (var dir in resourceDirs)
        {
            // Both file searches cover nested folders without the exclusion list, so a nested
            // resource directory's files also count in its parent; only names ending in
            // appsettings.json are dropped, so appsettings.Development.json still counts.
            var relativePath = context.NxContext.GetRelativePath(dir);

            // 查找 .resx 文件
            var resxFiles = Directory.GetFiles(dir, "*.resx", SearchOption.AllDirectories);

            // 查找 .json 本地化文件
            var jsonFiles = Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith("appsettings.json", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (resxFiles.Length == 0 && jsonFiles.Length == 0)
            {
                results.Add(CheckResult.Warning(Id, Name,
                    $"资源目录为空: {relativePath}",
                    null,
                    "添加 .resx 或 .json 本地化资源文件",
                    null));
                continue;
            }

            // 检查文件命名规范
            var languages = new HashSet<string>();
            // The set compares case-sensitively while the code regex ignores case, so en and EN
            // count as two languages.
            foreach (var file in resxFiles.Concat(jsonFiles))
            {
                var fileName = Path.GetFileName(file);
                var lang = ExtractLanguageCode(fileName);
                if (!string.IsNullOrEmpty(lang))
                {
                    languages.Add(lang);
                }
            }

            if (context.Verbose)
            {
                // Files without a code leave the set empty, and the list then shows the default
                // label.
                results.Add(CheckResult.Ok(Id, Name,
                    $"本地化资源: {relativePath} ({resxFiles.Length + jsonFiles.Length} 个文件, 语言: {string.Join(", ", languages.DefaultIfEmpty("默认"))})"));
            }
        }

        // 检查是否有全局本地化配置
        var hasGlobalConfig = Directory.GetFiles(
            context.NxContext.RootDirectory,
            "Program.cs",
            SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(context.NxContext.RootDirectory, f).Split('/', '\\')
                .Any(part => part.Equals("bin", StringComparison.OrdinalIgnoreCase) || part.Equals("obj", StringComparison.OrdinalIgnoreCase)))
            .Any(f => Regex.IsMatch(File.ReadAllText(f), @"UseRequestLocalization|AddLocalization|AddNextUILocalization"));

        // The Program.cs search skips only paths with a bin or obj segment, stops at the first
        // file whose text matches, and also matches names inside comments or strings.
        if (resourceDirs.Any() && !hasGlobalConfig)
        {
            results.Add(CheckResult.Warning(Id, Name,
                "检测到本地化资源但未配置本地化中间件",
                null,
                "在 Program.cs 中添加 UseRequestLocalization() 配置",
                null));
        }

        if (results.Count == 0)
        {
            results.Add(CheckResult.Ok(Id, Name, "本地化配置检查通过"));
        }

        return Task.FromResult<IEnumerable<CheckResult>>(results);
    }

    private IEnumerable<string> FindResourceDirectories(string rootDir)
    {
        var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "bin", "obj", "node_modules", ".git", "packages" };

        return EnumerateResourceDirs(rootDir, excludeDirs);
    }

    /// <summary>
    /// Tests the directory's own name first, so the root itself can match; a matching directory is
    /// still descended, so nested matches are yielded too.
    /// </summary>
    private IEnumerable<string> EnumerateResourceDirs(string dir, HashSet<string> excludeDirs)
    {
        var dirName = Path.GetFileName(dir);

        // 匹配常见的本地化目录名
        if (dirName.Equals("Resources", StringComparison.OrdinalIgnoreCase) ||
            dirName.Equals("Locales", StringComparison.OrdinalIgnoreCase) ||
            dirName.Equals("Localization", StringComparison.OrdinalIgnoreCase))
        {
            yield return dir;
        }

        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            var name = Path.GetFileName(subDir);
            if (excludeDirs.Contains(name)) continue;

            foreach (var f in EnumerateResourceDirs(subDir, excludeDirs))
                yield return f;
        }
    }

    private string? ExtractLanguageCode(string fileName)
    {
        // 匹配如 Resources.zh-CN.resx 或 strings.en.json
        var match = Regex.Match(fileName, @"\.([a-z]{2}(?:-[A-Z]{2})?)\.(resx|json)$", RegexOptions.IgnoreCase);
        // Example: Resources.zh-CN.resx gives zh-CN, strings.en.json gives en, and Resources.resx
        // or appsettings.Development.json give null because the segment before the extension is
        // not two letters with an optional region.
        return match.Success ? match.Groups[1].Value : null;
    }
}

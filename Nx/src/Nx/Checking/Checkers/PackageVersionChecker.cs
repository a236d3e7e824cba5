/*
 * Gathers package references whose Include starts with the checked prefix, or equals it, from
 * every .csproj under the root, grouping them by package name with the project file name and
 * version string. A package listed with more than one distinct version becomes an Error showing
 * every project's version. If nothing is found and the root is an app, a Warning is raised;
 * otherwise a summary pass is added when no other finding exists.
 */
using System.Xml.Linq;
using Nx.Checking;
using Nx.Engine;

namespace Nx.Checking.Checkers;

/// <summary>
/// 检查 NextUI 包版本一致性
/// </summary>
public class PackageVersionChecker : IProjectChecker
{
    public string Id => "NX-PKG-001";
    public string Name => "包版本检查";
    public string Description => "检查 NextUI 包版本是否一致";

    public bool IsApplicable(CheckContext context)
    {
        return context.NxContext.IsNextUIApp || context.NxContext.IsNextUIFramework;
    }

    public Task<IEnumerable<CheckResult>> CheckAsync(CheckContext context)
    {
        var results = new List<CheckResult>();
        // Keys are the Include text as written, compared case-sensitively, so differently cased
        // names form separate groups.
        var packageVersions = new Dictionary<string, List<(string File, string Version)>>();

        // 收集所有项目中的包引用
        foreach (var projectFile in FindProjectFiles(context.NxContext.RootDirectory))
        {
            foreach (var (packageName, version) in GetNextUIPackages(projectFile))
            {
                if (!packageVersions.ContainsKey(packageName))
                    packageVersions[packageName] = new List<(string File, string Version)>();
                // Only the file name is stored, so projects with the same name in different
                // folders look alike in the details.
                packageVersions[packageName].Add((Path.GetFileName(projectFile), version));
            }
        }

        // 检查一致性
        foreach (var (package, versions) in packageVersions)
        {
            // Versions are compared as plain strings: 1.0 and 1.0.0 count as different, so
            // A.csproj on 1.0 and B.csproj on 1.0.0 give an Error.
            var distinctVersions = versions.Select(v => v.Version).Distinct().ToList();

            if (distinctVersions.Count > 1)
            {
                var details = string.Join("\n", versions.Select(v => $"  - {v.File}: {v.Version}"));
                results.Add(CheckResult.Error(Id, Name,
                    $"包 {package} 存在多个版本",
                    details,
                    "确保所有项目使用相同的 NextUI 包版本",
                    null));
            }
            else if (context.Verbose)
            {
                // Each group holds at least one entry, so index zero exists.
                results.Add(CheckResult.Ok(Id, Name, $"包 {package} 版本一致: {distinctVersions[0]}"));
            }
        }

        // A framework root with no matching references falls through to the pass message with a
        // count of zero.
        if (packageVersions.Count == 0 && context.NxContext.IsNextUIApp)
        {
            results.Add(CheckResult.Warning(Id, Name,
                "未检测到 NextUI 包引用",
                null,
                "请确保已安装 NextUI.Blazor 或其他 NextUI 包",
                null));
        }
        else if (results.Count == 0)
        {
            results.Add(CheckResult.Ok(Id, Name, $"所有 NextUI 包版本一致 ({packageVersions.Count} 个包)"));
        }

        return Task.FromResult<IEnumerable<CheckResult>>(results);
    }

    private IEnumerable<string> FindProjectFiles(string rootDir)
    {
        var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "bin", "obj", "node_modules", ".git", "packages" };

        return EnumerateProjectFiles(rootDir, excludeDirs);
    }

    /// <summary>
    /// Yields this directory's .csproj files before recursing into subfolders whose names are not
    /// in the exclusion set.
    /// </summary>
    private IEnumerable<string> EnumerateProjectFiles(string dir, HashSet<string> excludeDirs)
    {
        foreach (var file in Directory.EnumerateFiles(dir, "*.csproj"))
            yield return file;

        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            var name = Path.GetFileName(subDir);
            if (excludeDirs.Contains(name)) continue;
            foreach (var f in EnumerateProjectFiles(subDir, excludeDirs))
                yield return f;
        }
    }

    /// <summary>
    /// Reads the version from a Version attribute or child element; references with neither are
    /// skipped, and any load or parse failure yields an empty list for that project.
    /// </summary>
    private IEnumerable<(string Package, string Version)> GetNextUIPackages(string projectPath)
    {
        var packages = new List<(string, string)>();

        try
        {
            var doc = XDocument.Load(projectPath);
            var packageRefs = doc.Descendants("PackageReference");

            foreach (var pkgRef in packageRefs)
            {
                var include = pkgRef.Attribute("Include")?.Value;
                var version = pkgRef.Attribute("Version")?.Value
                    ?? pkgRef.Element("Version")?.Value;

                if (include != null && version != null)
                {
                    if (include.StartsWith("NextUI.", StringComparison.OrdinalIgnoreCase) ||
                        include.Equals("NextUI", StringComparison.OrdinalIgnoreCase))
                    {
                        packages.Add((include, version));
                    }
                }
            }
        }
        catch
        {
            // 忽略解析错误
        }

        return packages;
    }
}

/*
 * Finds every Program.cs below the root outside excluded folders and checks each file's text for a
 * service registration call, warning per file when none is found. With no Program.cs at all it
 * returns a single Warning at once. Registration found and localization absent produce Info
 * entries only in verbose mode, which also suppresses the final pass message.
 */
using System.Text.RegularExpressions;
using Nx.Checking;
using Nx.Engine;

namespace Nx.Checking.Checkers;

/// <summary>
/// 检查服务注册配置
/// </summary>
public class ServiceRegistrationChecker : IProjectChecker
{
    public string Id => "NX-SVC-001";
    public string Name => "服务注册检查";
    public string Description => "检查 Program.cs 是否正确注册 NextUI 服务";

    public bool IsApplicable(CheckContext context)
    {
        return context.NxContext.IsNextUIApp;
    }

    public Task<IEnumerable<CheckResult>> CheckAsync(CheckContext context)
    {
        var results = new List<CheckResult>();
        // Lazy sequence: the Any test and the loop each walk the tree.
        var programFiles = FindProgramFiles(context.NxContext.RootDirectory);

        if (!programFiles.Any())
        {
            results.Add(CheckResult.Warning(Id, Name,
                "未找到 Program.cs 文件",
                null,
                "请确保项目包含 Program.cs 入口文件",
                null));
            return Task.FromResult<IEnumerable<CheckResult>>(results);
        }

        foreach (var file in programFiles)
        {
            var content = File.ReadAllText(file);
            var relativePath = context.NxContext.GetRelativePath(file);

            // 检查 NextUI 服务注册
            var hasServiceRegistration = Regex.IsMatch(content,
                @"\bAddNextUI(?:Services)?\b",
                RegexOptions.IgnoreCase);

            // 检查本地化服务
            var hasLocalization = Regex.IsMatch(content,
                @"AddNextUILocalization|AddLocalization",
                RegexOptions.IgnoreCase);

            // The pattern matches AddNextUI or AddNextUIServices as whole words in any case, so
            // AddNextUILocalization alone does not count as registration.
            if (!hasServiceRegistration)
            {
                results.Add(CheckResult.Warning(Id, Name,
                    $"未检测到 NextUI 服务注册: {relativePath}",
                    "缺少 AddNextUI() 或 AddNextUIServices() 调用",
                    "在 Program.cs 中添加: builder.Services.AddNextUI();",
                    file));
            }
            else if (context.Verbose)
            {
                results.Add(CheckResult.Ok(Id, Name,
                    $"NextUI 服务已注册: {relativePath}"));
            }

            // Missing localization is never a warning here; it only shows in verbose output.
            if (!hasLocalization && context.Verbose)
            {
                results.Add(CheckResult.Ok(Id, Name,
                    $"本地化服务状态: 未启用 (可选)"));
            }
        }

        // Reached only when every file registers services and verbose is off.
        if (results.Count == 0)
        {
            results.Add(CheckResult.Ok(Id, Name, "服务注册检查通过"));
        }

        return Task.FromResult<IEnumerable<CheckResult>>(results);
    }

    private IEnumerable<string> FindProgramFiles(string rootDir)
    {
        var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "bin", "obj", "node_modules", ".git", "packages" };

        return EnumerateFiles(rootDir, "Program.cs", excludeDirs);
    }

    /// <summary>
    /// Checks for the exact file name in this directory before recursing, so results come out depth
    /// first.
    /// </summary>
    private IEnumerable<string> EnumerateFiles(string dir, string fileName, HashSet<string> excludeDirs)
    {
        var filePath = Path.Combine(dir, fileName);
        if (File.Exists(filePath))
            yield return filePath;

        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            var name = Path.GetFileName(subDir);
            if (excludeDirs.Contains(name)) continue;

            foreach (var f in EnumerateFiles(subDir, fileName, excludeDirs))
                yield return f;
        }
    }
}

/*
 * Runs a fixed set of lint rules over project files and can write automatic fixes back to disk.
 * RunAsync keeps the rules whose IsApplicable accepts the context and lazily walks the tree
 * through CollectFiles and EnumerateFiles. It reads each file once and passes its text to every
 * rule allowed by file pattern, the enable and disable sets and the AI flag. ApplyFixesAsync asks
 * each issue's rule for a text replacement and rewrites each affected file at most once.
 */
using Nx.Engine;

namespace Nx.Linting;

/// <summary>
/// 代码检查引擎
/// </summary>
public class LintEngine
{
    private readonly NxContext _context;
    private readonly List<ILintRule> _rules = new();

    public LintEngine(NxContext context)
    {
        _context = context;
        _rules.Add(new Rules.MissingLocalizerRule());
        _rules.Add(new Rules.MissingSxAppRootRule());
        _rules.Add(new Rules.CssVariableRule());
        _rules.Add(new Rules.MissingFeatureAccessRule());
    }

    /// <summary>
    /// 获取所有规则
    /// </summary>
    public IEnumerable<(string Id, string Name, string Description, LintSeverity Severity, bool RequiresAi, bool CanAutoFix)> ListRules()
    {
        return _rules.Select(r => (r.Id, r.Name, r.Description, r.DefaultSeverity, r.RequiresAi, r.CanAutoFix));
    }

    /// <summary>
    /// 执行代码检查
    /// </summary>
    public async Task<List<LintIssue>> RunAsync(LintContext context)
    {
        var issues = new List<LintIssue>();
        
        // 过滤适用的规则
        var applicableRules = _rules
            .Where(r => r.IsApplicable(context))
            .ToList();

        // With no applicable rule the method returns before files are collected, so a nonexistent
        // TargetPath raises nothing in that case.
        if (applicableRules.Count == 0)
        {
            return issues;
        }

        // 收集目标文件
        var files = CollectFiles(context);
        
        // CollectFiles is an iterator, so its FileNotFoundException for a bad TargetPath surfaces
        // here when the loop starts, not at the call above.
        foreach (var file in files)
        {
            var content = await File.ReadAllTextAsync(file);
            var fileName = Path.GetFileName(file);

            foreach (var rule in applicableRules)
            {
                // 检查文件模式是否匹配
                if (!MatchesFilePattern(fileName, rule.FilePatterns))
                {
                    continue;
                }

                // 检查规则是否被禁用
                if (context.DisabledRules.Contains(rule.Id))
                {
                    continue;
                }

                // 检查是否只启用特定规则
                if (context.EnabledRules.Count > 0 && !context.EnabledRules.Contains(rule.Id))
                {
                    continue;
                }

                // 跳过需要 AI 的规则
                if (rule.RequiresAi)
                {
                    continue;
                }

                var ruleIssues = await rule.AnalyzeAsync(file, content, context);
                issues.AddRange(ruleIssues);
            }
        }

        return issues;
    }

    /// <summary>
    /// 应用修复
    /// </summary>
    public async Task<int> ApplyFixesAsync(List<LintIssue> issues, LintContext context)
    {
        int fixedCount = 0;
        
        // 按文件分组
        var issuesByFile = issues
            .Where(i => i.CanAutoFix)
            .GroupBy(i => i.FilePath);

        foreach (var fileGroup in issuesByFile)
        {
            var filePath = fileGroup.Key;
            var content = await File.ReadAllTextAsync(filePath);
            var modified = false;

            foreach (var issue in fileGroup)
            {
                // The rule is looked up among all registered rules by Id, and an issue with an
                // unknown RuleId is skipped without error.
                var rule = _rules.FirstOrDefault(r => r.Id == issue.RuleId);
                if (rule == null) continue;

                // Fixes apply one after another to the running content, so each GetFixAsync call
                // sees text already changed by earlier fixes in the group.
                var fix = await rule.GetFixAsync(issue, content);
                if (fix != null && !string.IsNullOrEmpty(fix.OldText))
                {
                    // string.Replace swaps every occurrence of OldText in the file, and fixedCount
                    // rises only when the text actually changed.
                    var newContent = content.Replace(fix.OldText, fix.NewText);
                    if (newContent != content)
                    {
                        content = newContent;
                        modified = true;
                        fixedCount++;
                    }
                }
            }

            if (modified)
            {
                await File.WriteAllTextAsync(filePath, content);
            }
        }

        return fixedCount;
    }

    /// <summary>
    /// 收集目标文件
    /// </summary>
    private IEnumerable<string> CollectFiles(LintContext context)
    {
        var rootDir = context.NxContext.RootDirectory;
        var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bin", "obj", "node_modules", ".git", "packages", "wwwroot"
        };

        // 如果指定了目标路径
        if (!string.IsNullOrEmpty(context.TargetPath))
        {
            // A relative TargetPath is resolved against the project root; an existing file is
            // yielded alone, and an existing directory becomes the new walk root.
            var targetPath = Path.IsPathRooted(context.TargetPath) 
                ? context.TargetPath 
                : Path.Combine(rootDir, context.TargetPath);

            if (File.Exists(targetPath))
            {
                yield return targetPath;
                yield break;
            }
            else if (Directory.Exists(targetPath))
            {
                rootDir = targetPath;
            }
            else
            {
                throw new FileNotFoundException($"路径不存在: {context.TargetPath}", targetPath);
            }
        }

        // 递归收集文件
        foreach (var file in EnumerateFiles(rootDir, excludeDirs))
        {
            yield return file;
        }
    }

    /// <summary>
    /// 枚举文件
    /// </summary>
    private IEnumerable<string> EnumerateFiles(string dir, HashSet<string> excludeDirs)
    {
        // 收集所有规则的文件模式
        var allPatterns = _rules.SelectMany(r => r.FilePatterns).Distinct().ToList();

        // 文件
        foreach (var file in allPatterns.SelectMany(pattern => Directory.EnumerateFiles(dir, pattern)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Patterns come from every registered rule, not only the applicable ones; overlapping
            // patterns such as *.css and *.razor.css list the same file twice, which the
            // case-insensitive Distinct above removes.
            yield return file;
        }

        // 子目录
        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            var dirName = Path.GetFileName(subDir);
            if (!excludeDirs.Contains(dirName))
            {
                foreach (var file in EnumerateFiles(subDir, excludeDirs))
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// 检查文件是否匹配模式
    /// </summary>
    private bool MatchesFilePattern(string fileName, string[] patterns)
    {
        foreach (var pattern in patterns)
        {
            // A leading * turns the pattern into a case-insensitive suffix test: *.razor.css
            // becomes .razor.css, so Site.razor.css matches it and also *.css. Any other pattern
            // must equal the whole file name.
            if (pattern.StartsWith("*"))
            {
                var ext = pattern.Substring(1);
                if (fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (fileName.Equals(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}

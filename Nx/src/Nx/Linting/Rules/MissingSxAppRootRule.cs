using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;

namespace Nx.Linting.Rules;

/// <summary>
/// 缺少 SxAppRoot 规则 - 检查应用入口类型顶层
/// </summary>
public class MissingSxAppRootRule : ILintRule
{
    public string Id => "NX003";
    public string Name => "缺少 SxAppRoot";
    public string Description => "未使用 SxAppRoot 包裹应用";
    public LintSeverity DefaultSeverity => LintSeverity.Error;
    public bool RequiresAi => false;
    public bool CanAutoFix => true;
    public string[] FilePatterns => ["App.razor", "MainLayout.razor"];

    /// <summary>
    /// The rule runs only for projects whose NxContext sets IsNextUIApp.
    /// </summary>
    public bool IsApplicable(LintContext context) => context.NxContext.IsNextUIApp;

    public Task<IEnumerable<LintIssue>> AnalyzeAsync(string filePath, string content, LintContext context)
    {
        var issues = new List<LintIssue>();
        var fileName = Path.GetFileName(filePath);

        // 检查是否是应用类型文件
        if (!fileName.Equals("App.razor", StringComparison.OrdinalIgnoreCase) &&
            !fileName.Equals("MainLayout.razor", StringComparison.OrdinalIgnoreCase))
        {
            // File names are compared case-insensitively, so app.razor also qualifies; any other
            // name yields an empty list.
            return Task.FromResult<IEnumerable<LintIssue>>(issues);
        }

        // 检查是否使用了 SxAppRoot
        if (!Regex.IsMatch(content, @"<SxAppRoot", RegexOptions.IgnoreCase))
        {
            // A plain case-insensitive substring test, so `<SxAppRoot` anywhere, even inside a
            // comment, counts as present.
            issues.Add(new LintIssue
            {
                RuleId = Id,
                RuleName = Name,
                Severity = DefaultSeverity,
                Message = $"{fileName} 未使用 SxAppRoot 包裹应用内容",
                FilePath = filePath,
                Line = 1,
                CanAutoFix = true,
                RequiresAi = false
            });
        }

        return Task.FromResult<IEnumerable<LintIssue>>(issues);
    }

    public Task<LintFix?> GetFixAsync(LintIssue issue, string content)
    {
        // 包裹整个内容; leading directives (@inherits, @using, ...) stay above it, where Razor reads them
        var directives = Regex.Match(content, @"^(?:[ \t]*@(?:inherits|using|inject|namespace|layout|page|implements|attribute|typeparam|rendermode)\b[^\n]*\n|[ \t]*\r?\n)*").Value;
        // Slicing at directives.Length is valid because the match always starts at index 0.
        var newContent = directives + "<SxAppRoot>\n" + content[directives.Length..] + "\n</SxAppRoot>";

        // OldText is the entire content, so applying the fix replaces the whole file.
        return Task.FromResult<LintFix?>(new LintFix
        {
            RuleId = Id,
            FilePath = issue.FilePath,
            OldText = content,
            NewText = newContent,
            Description = "使用 SxAppRoot 包裹应用内容"
        });
    }
}

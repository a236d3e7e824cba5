/*
 * Warns when a Razor component that has an @inherits directive contains tag-enclosed letter text
 * but no INextUILocalizer injection, and fixes it by inserting an @inject line right after the
 * @inherits line. Detection and fix both use the first @inherits match, so the reported line and
 * the edited line coincide.
 */
using System.Text.RegularExpressions;

namespace Nx.Linting.Rules;

public class MissingLocalizerRule : ILintRule
{
    public string Id => "NX001";
    public string Name => "缺少本地化服务";
    public string Description => "组件缺少 @inject INextUILocalizer";
    public LintSeverity DefaultSeverity => LintSeverity.Warning;
    public bool RequiresAi => false;
    public bool CanAutoFix => true;
    
    public string[] FilePatterns => new[] { "*.razor" };

    public bool IsApplicable(LintContext context)
    {
        return context.NxContext.IsNextUIApp;
    }

    public Task<IEnumerable<LintIssue>> AnalyzeAsync(string filePath, string content, LintContext context)
    {
        var issues = new List<LintIssue>();

        // 检查是否包含 @inherits
        if (!Regex.IsMatch(content, @"@inherits\s+\w+", RegexOptions.Multiline))
        {
            return Task.FromResult<IEnumerable<LintIssue>>(issues);
        }

        // 检查是否有 @inject INextUILocalizer
        var hasLocalizer = Regex.IsMatch(content, @"@inject\s+INextUILocalizer", RegexOptions.IgnoreCase);

        if (!hasLocalizer)
        {
            // 检查是否包含 UI 文本（需要本地化）
            var hasChineseText = Regex.IsMatch(content, @"<[^>]+>[\u4e00-\u9fa5a-zA-Z]+</", RegexOptions.Multiline);
            
            // The pattern needs a tag whose inner text is only CJK ideographs or ASCII letters up
            // to </, so <span>Save</span> matches but <p>Save now</p> does not, because of the
            // space.
            if (hasChineseText)
            {
                var inheritsMatch = Regex.Match(content, @"@inherits\s+\w+");
                // One-based line number from the newlines before the first @inherits match.
                var line = content.Substring(0, inheritsMatch.Index).Count(c => c == '\n') + 1;
                
                issues.Add(new LintIssue
                {
                    RuleId = Id,
                    RuleName = Name,
                    Severity = DefaultSeverity,
                    Message = "组件包含 UI 文本但缺少 INextUILocalizer 注入",
                    FilePath = filePath,
                    Line = line,
                    CanAutoFix = true,
                    RequiresAi = false
                });
            }
        }

        return Task.FromResult<IEnumerable<LintIssue>>(issues);
    }

    public Task<LintFix?> GetFixAsync(LintIssue issue, string content)
    {
        // 在 @inherits 行后添加 @inject
        var inheritsMatch = Regex.Match(content, @"(@inherits\s+\w+[^\r\n]*)");
        if (!inheritsMatch.Success)
        {
            return Task.FromResult<LintFix?>(null);
        }

        var oldLine = inheritsMatch.Value;
        // The match stops before any line terminator, so the original line break follows the
        // inserted line; the injected localizer is named L.
        var newLine = oldLine + "\n@inject INextUILocalizer L";

        return Task.FromResult<LintFix?>(new LintFix
        {
            RuleId = Id,
            FilePath = issue.FilePath!,
            OldText = oldLine,
            NewText = newLine,
            Description = "添加 @inject INextUILocalizer L"
        });
    }
}

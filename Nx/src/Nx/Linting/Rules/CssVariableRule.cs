/*
 * Flags hard-coded colour literals in stylesheet lines and suggests CSS variables, only reporting
 * and never offering a fix. The engine uses it only when IsNextUIApp holds; AnalyzeAsync scans
 * line by line for hex, rgb() and rgba() literals and keeps a match when its line names a colour
 * property.
 */
using System.Text.RegularExpressions;

namespace Nx.Linting.Rules;

/// <summary>
/// 规则 NX007: CSS 变量规范
/// 检测硬编码颜色值，建议使用 CSS 变量
/// </summary>
public class CssVariableRule : ILintRule
{
    public string Id => "NX007";
    public string Name => "CSS 变量规范";
    public string Description => "CSS 变量使用不规范";
    public LintSeverity DefaultSeverity => LintSeverity.Warning;
    public bool RequiresAi => false;
    public bool CanAutoFix => false;
    public string[] FilePatterns => new[] { "*.css", "*.scss", "*.razor.css" };

    private static readonly string[] ColorProperties = new[]
    {
        "color", "background-color", "background", "border-color", "border",
        "outline-color", "box-shadow", "text-shadow", "fill", "stroke"
    };

    /// <summary>
    /// Matches # followed by 3 to 8 hex digits unless directly preceded by var(, or rgb( and rgba(
    /// up to the first closing parenthesis.
    /// </summary>
    private static readonly Regex HardcodedColorRegex = new(
        @"(?<!var\()#[0-9a-fA-F]{3,8}|rgb\s*\([^)]+\)|rgba\s*\([^)]+\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public bool IsApplicable(LintContext context)
    {
        return context.NxContext.IsNextUIApp;
    }

    public Task<IEnumerable<LintIssue>> AnalyzeAsync(string filePath, string content, LintContext context)
    {
        var issues = new List<LintIssue>();
        var lines = content.Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var lineNumber = i + 1;

            // 跳过注释
            if (line.TrimStart().StartsWith("/*") || line.TrimStart().StartsWith("//"))
                continue;

            // 检测硬编码颜色值
            foreach (Match match in HardcodedColorRegex.Matches(line))
            {
                // 检查是否是颜色相关的属性
                var isColorProperty = ColorProperties.Any(prop => 
                    line.Contains(prop, StringComparison.OrdinalIgnoreCase));

                // The property test is a substring check on the whole line: "color: #fff;"
                // contains "color", and #fff is reported at Column 8, its index 7 plus one.
                if (isColorProperty)
                {
                    issues.Add(new LintIssue
                    {
                        RuleId = Id,
                        RuleName = Name,
                        Severity = DefaultSeverity,
                        Message = $"建议使用 CSS 变量替代硬编码颜色值: {match.Value}",
                        FilePath = filePath,
                        Line = lineNumber,
                        Column = match.Index + 1,
                        CodeSnippet = line.Trim(),
                        CanAutoFix = false
                    });
                }
            }
        }

        return Task.FromResult<IEnumerable<LintIssue>>(issues);
    }

    public Task<LintFix?> GetFixAsync(LintIssue issue, string content)
    {
        return Task.FromResult<LintFix?>(null);
    }
}

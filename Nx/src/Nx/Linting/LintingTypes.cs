using Nx.Engine;

namespace Nx.Linting;

/// <summary>
/// 检查问题
/// </summary>
public class LintIssue
{
    /// <summary>
    /// 规则 ID
    /// </summary>
    public string RuleId { get; init; } = "";

    /// <summary>
    /// 规则名称
    /// </summary>
    public string RuleName { get; init; } = "";

    /// <summary>
    /// 严重程度
    /// </summary>
    public LintSeverity Severity { get; init; }

    /// <summary>
    /// 问题描述
    /// </summary>
    public string Message { get; init; } = "";

    /// <summary>
    /// 文件路径
    /// </summary>
    public string FilePath { get; init; } = "";

    /// <summary>
    /// 行号
    /// </summary>
    public int? Line { get; init; }

    /// <summary>
    /// 列号
    /// </summary>
    public int? Column { get; init; }

    /// <summary>
    /// 代码片段
    /// </summary>
    public string? CodeSnippet { get; init; }

    /// <summary>
    /// 可否自动修复
    /// </summary>
    public bool CanAutoFix { get; init; }

    /// <summary>
    /// 是否需要 AI 建议
    /// </summary>
    public bool RequiresAi { get; init; }
}

/// <summary>
/// 检查修复
/// </summary>
public class LintFix
{
    /// <summary>
    /// 规则 ID
    /// </summary>
    public string RuleId { get; init; } = "";

    /// <summary>
    /// 文件路径
    /// </summary>
    public string FilePath { get; init; } = "";

    /// <summary>
    /// 起始行号
    /// </summary>
    public int StartLine { get; init; }

    /// <summary>
    /// 结束行号
    /// </summary>
    public int EndLine { get; init; }

    /// <summary>
    /// 原始文本
    /// </summary>
    public string OldText { get; init; } = "";

    /// <summary>
    /// 替换文本
    /// </summary>
    public string NewText { get; init; } = "";

    /// <summary>
    /// 修复描述
    /// </summary>
    public string Description { get; init; } = "";
}

/// <summary>
/// 检查上下文
/// </summary>
public class LintContext
{
    /// <summary>
    /// Nx 上下文
    /// </summary>
    public required NxContext NxContext { get; init; }

    /// <summary>
    /// 只启用指定规则
    /// </summary>
    public HashSet<string> EnabledRules { get; init; } = new();

    /// <summary>
    /// 禁用指定规则
    /// </summary>
    public HashSet<string> DisabledRules { get; init; } = new();

    /// <summary>
    /// 是否自动修复
    /// </summary>
    public bool Fix { get; init; }

    /// <summary>
    /// 是否详细输出
    /// </summary>
    public bool Verbose { get; init; }

    /// <summary>
    /// 目标路径
    /// </summary>
    public string? TargetPath { get; init; }
}

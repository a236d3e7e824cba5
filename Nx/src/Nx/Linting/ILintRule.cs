using System.Collections.Generic;
using System.Threading.Tasks;

namespace Nx.Linting;

/// <summary>
/// Interface for lint rules that can analyze files and report issues.
/// </summary>
public interface ILintRule
{
    /// <summary>
    /// Unique identifier for this rule (e.g., "unused-usings", "xml-comments")
    /// </summary>
    string Id { get; }
    
    /// <summary>
    /// Human-readable name of the rule
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// Description of what this rule checks
    /// </summary>
    string Description { get; }
    
    /// <summary>
    /// Default severity level for issues found by this rule
    /// </summary>
    LintSeverity DefaultSeverity { get; }
    
    /// <summary>
    /// Whether this rule requires AI analysis
    /// </summary>
    bool RequiresAi { get; }
    
    /// <summary>
    /// Whether this rule can automatically fix issues
    /// </summary>
    bool CanAutoFix { get; }
    
    /// <summary>
    /// File patterns this rule applies to (e.g., "*.cs", "*.csproj")
    /// </summary>
    string[] FilePatterns { get; }
    
    /// <summary>
    /// Check if this rule is applicable to the given file
    /// </summary>
    bool IsApplicable(LintContext context);
    
    /// <summary>
    /// Analyze a file and return any issues found
    /// </summary>
    Task<IEnumerable<LintIssue>> AnalyzeAsync(string filePath, string content, LintContext context);
    
    /// <summary>
    /// Get a fix for a specific issue (if CanAutoFix is true)
    /// </summary>
    Task<LintFix?> GetFixAsync(LintIssue issue, string content);
}

/// <summary>
/// Severity levels for lint issues.
/// </summary>
public enum LintSeverity
{
    /// <summary>
    /// Members ascend in severity, so numeric comparison orders them; Info is the default zero
    /// value.
    /// </summary>
    Info,
    /// <summary>
    /// Code may filter by comparing against a threshold, so inserting a level between these shifts
    /// those comparisons.
    /// </summary>
    Warning,
    /// <summary>
    /// Error is the highest level; a new, more severe level belongs after it to keep existing
    /// numeric values.
    /// </summary>
    Error
}

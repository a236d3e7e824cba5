/*
 * Holds one checker finding, built through three factories that fix the severity: Ok as Info,
 * Warning as Warning and Error as Error.
 */
namespace Nx.Checking;

public class CheckResult
{
    public string CheckerId { get; init; } = "";
    public string CheckerName { get; init; } = "";
    public CheckSeverity Severity { get; init; }
    public string Message { get; init; } = "";
    public string? Details { get; init; }
    public string? FixSuggestion { get; init; }
    public string? FilePath { get; init; }

    /// <summary>
    /// Ok results carry only id, name and message; details, suggestion and file path stay null.
    /// </summary>
    public static CheckResult Ok(string checkerId, string checkerName, string message) => new()
    {
        CheckerId = checkerId,
        CheckerName = checkerName,
        Severity = CheckSeverity.Info,
        Message = message
    };

    /// <summary>
    /// Warning and Error take the same optional extras; a null file path marks a finding that spans
    /// several files, as the port and package checks pass.
    /// </summary>
    public static CheckResult Warning(string checkerId, string checkerName, string message, string? details = null, string? suggestion = null, string? filePath = null) => new()
    {
        CheckerId = checkerId,
        CheckerName = checkerName,
        Severity = CheckSeverity.Warning,
        Message = message,
        Details = details,
        FixSuggestion = suggestion,
        FilePath = filePath
    };

    public static CheckResult Error(string checkerId, string checkerName, string message, string? details = null, string? suggestion = null, string? filePath = null) => new()
    {
        CheckerId = checkerId,
        CheckerName = checkerName,
        Severity = CheckSeverity.Error,
        Message = message,
        Details = details,
        FixSuggestion = suggestion,
        FilePath = filePath
    };
}

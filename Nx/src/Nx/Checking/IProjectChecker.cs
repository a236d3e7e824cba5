namespace Nx.Checking;

/// <summary>Info is the zero value: Ok results are Info.</summary>
public enum CheckSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>One configuration check that nx check runs on a project.</summary>
public interface IProjectChecker
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    bool IsApplicable(CheckContext context);
    Task<IEnumerable<CheckResult>> CheckAsync(CheckContext context);
}

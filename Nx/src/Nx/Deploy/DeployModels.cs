using Nx.Engine;

namespace Nx.Deploy;

internal sealed record ResolvedDeployTarget(string TargetName, string EnvironmentName, NxDeployTarget Target, NxDeployEnvironment Environment);

internal sealed record DeployBuildResult(string PublishDirectory, DeployMetadata Metadata, string ReleaseId);

/// <summary>
/// When a status query fails, ServiceState is "unknown" and only Error is set. RuntimeLine carries
/// the host's docker --version output.
/// </summary>
internal sealed record DeployHostStatus(string Host, string ServiceState, string? ActiveReleasePath, DeployMetadata? Metadata, string? RuntimeLine,
    string? Error, string? Details);

internal sealed record DeployProxyHostStatus(string Host, string ServiceState, string? VersionLine, string? ConfigPath, string? ConfigState, string? Error);

/// <summary>
/// Full ships an image archive, Package ships build output into a release directory, and Restart
/// only restarts the compose stack.
/// </summary>
internal enum DockerComposeDeployStrategy
{
    Full,
    Package,
    Restart
}

internal enum DeployChangeKind
{
    Initial,
    NoChange,
    Upgrade,
    Downgrade,
    Rebuild
}

internal sealed record DeployChangeDecision(DeployChangeKind Kind, string Description);

/// <summary>The .nextui-deploy.json that travels with every release.</summary>
internal sealed class DeployMetadata
{
    public string TargetName { get; set; } = "";
    public string EnvironmentName { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public string? GitShortSha { get; set; }
    /// <summary>
    /// Upper-case hex SHA-256 of the image archive or the publish tree, or "dry-run"; equal values
    /// mean NoChange.
    /// </summary>
    public string Hash { get; set; } = "";
    public DateTimeOffset BuiltAtUtc { get; set; }
}

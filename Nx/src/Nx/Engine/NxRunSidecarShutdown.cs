namespace Nx.Engine;

/// <summary>
/// Token values for the dev sidecar's shutdown reason on exit.
/// </summary>
public static class NxRunSidecarShutdown
{
    /// <summary>
    /// These are wire tokens, so renaming a value breaks readers that match the literal text.
    /// </summary>
    public const string WithTarget = "with-target";
    public const string AfterBuild = "after-build";
}

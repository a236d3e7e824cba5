namespace Nx.Engine;

/// <summary>
/// Starts the helper processes that run beside a target for one run pass. No target configures a
/// sidecar, so nothing is started and the handle does nothing when disposed.
/// </summary>
internal static class RunSidecarHost
{
    private static readonly IDisposable None = new NoSidecar();

    public static IDisposable Start(NxContext context, string targetName, NxRunTarget runTarget) => None;

    private sealed class NoSidecar : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

using Nx.Engine;

namespace Nx.Commands;

/// <summary>Sends Windows MAUI targets to a Parallels virtual machine on a non-Windows host.</summary>
internal static class WindowsVmRunProxy
{
    private const string DefaultVmName = "windows-dev";

    public static bool ShouldDelegate(NxContext context, NxRunTarget runTarget, string platform, NxWindowsRunInvocationOptions? options) =>
        RunCommand.IsWindowsMauiTarget(platform) && !context.IsWindows && options?.ForceParallels == true;

    /// <summary>Ends the target's process inside the VM; exit 128 (not running) counts as done.</summary>
    public static void StopInParallelsVm(NxContext context, string targetName, NxRunTarget runTarget, NxWindowsRunInvocationOptions? options)
    {
        var vm = string.IsNullOrWhiteSpace(options?.ParallelsVmName) ? DefaultVmName : options.ParallelsVmName.Trim();
        var processName = Path.GetFileNameWithoutExtension(runTarget.ProjectPath) + ".exe";
        var result = Shell.Run("prlctl", ["exec", vm, "taskkill", "/IM", processName, "/T", "/F"], silent: true, timeout: TimeSpan.FromSeconds(60));
        if (result.ExitCode is not (0 or 128))
        {
            throw new InvalidOperationException($"prlctl exec {vm} failed for {targetName} (exit {result.ExitCode}): {result.Error.Trim()}");
        }
    }
}

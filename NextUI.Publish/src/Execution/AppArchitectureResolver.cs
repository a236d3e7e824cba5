/*
 * Decides which CPU architectures a publish build targets. Architectures given on the request win;
 * otherwise the platform profile's list for the destination is used, falling back to the
 * architecture read from that destination's runtime identifier. Local destinations keep the whole
 * list, while Windows builds and multi-architecture Android simulator builds are cut to one,
 * preferring the host's architecture.
 */
using NextUI.Publish.Model;

namespace NextUI.Publish.Execution;

internal static class AppArchitectureResolver
{
    public static IReadOnlyList<AppArchitecture> ResolveForBuild(AppPublishRequest request)
    {
        // Explicit request architectures are returned untouched, so the Windows and simulator
        // narrowing below never applies to them.
        if (request.Architectures.Count > 0)
            return request.Architectures;

        var profile = request.Profile.GetPlatformProfile(request.Platform);
        var configured = ResolveConfiguredArchitectures(request.Platform, request.Destination, profile);
        if (configured.Count == 0)
            return [];

        if (request.Destination == PublishDestinationKind.Local)
            return configured;

        // Reached only for non-Local destinations, so Windows store, device and simulator builds
        // each get at most one architecture.
        if (request.Platform == AppPlatform.Windows)
            return ResolvePreferredSingleArchitecture(configured);

        if (request.Platform == AppPlatform.Android && request.Destination == PublishDestinationKind.Simulator && configured.Count > 1)
            return ResolvePreferredSingleArchitecture(configured);

        return configured;
    }

    public static IReadOnlyList<AppArchitecture> ResolveConfiguredArchitectures(
        AppPlatform platform,
        PublishDestinationKind destination,
        AppPlatformBuildProfile profile)
    {
        var configured = destination switch
        {
            PublishDestinationKind.Store => AppArchitectureParser.ParseList(profile.StoreArchitectures),
            PublishDestinationKind.Device => AppArchitectureParser.ParseList(profile.DeviceArchitectures),
            PublishDestinationKind.Simulator => AppArchitectureParser.ParseList(profile.SimulatorArchitectures),
            _ => Array.Empty<AppArchitecture>()
        };
        // A non-empty architecture list in the profile takes precedence over the runtime
        // identifier for the same destination.
        if (configured.Count > 0)
            return configured;

        var runtimeIdentifier = destination switch
        {
            PublishDestinationKind.Store => profile.StoreRuntimeIdentifier,
            PublishDestinationKind.Device => profile.DeviceRuntimeIdentifier,
            PublishDestinationKind.Simulator => profile.SimulatorRuntimeIdentifier,
            _ => null
        };

        var fromRuntimeIdentifier = AppArchitectureParser.TryParseRuntimeIdentifier(runtimeIdentifier);
        // A runtime identifier yields at most one architecture, or none if it cannot be parsed.
        return fromRuntimeIdentifier is null ? [] : [fromRuntimeIdentifier.Value];
    }

    private static IReadOnlyList<AppArchitecture> ResolvePreferredSingleArchitecture(IReadOnlyList<AppArchitecture> configured)
    {
        if (configured.Count <= 1)
            return configured;

        var currentHostArchitecture = AppArchitectureParser.GetCurrentHostArchitecture();
        // For example, with configured [x64, arm64] an arm64 host gets [arm64], while an x86 host
        // gets [x64], the first configured entry.
        return configured.Contains(currentHostArchitecture)
            ? [currentHostArchitecture]
            : [configured[0]];
    }
}

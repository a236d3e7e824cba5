/*
 * Chooses the folder a publish job writes into for one request. An explicit OutputDirectory wins,
 * and otherwise the folder is built from the profile's output root, app key, platform key and
 * lower-case destination name.
 */
using NextUI.Publish.Model;
using NextUI.Publish.Profile;

namespace NextUI.Publish.Execution;

public static class AppPublishPathResolver
{
    /// <summary>
    /// The request's OutputDirectory when set, else &lt;build.outputRoot&gt;/&lt;appKey&gt;/&lt;platform&gt;/&lt;destination&gt;,
    /// both resolved against the repository root.
    /// </summary>
    public static string GetOutputRoot(AppPublishRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            return AppPublishProfileLoader.ExpandPath(request.OutputDirectory, request.RepositoryRoot);
        }

        // For the template profile with appKey "notes", Android and Store, the tests expect
        // <root>/artifacts/apps/notes/android/store.
        return Path.Combine(
            AppPublishProfileLoader.ExpandPath(request.Profile.Build.OutputRoot, request.RepositoryRoot),
            request.Profile.AppKey,
            AppPlatformParser.ToConfigKey(request.Platform),
            request.Destination.ToString().ToLowerInvariant());
    }
}

/*
 * Loads a publish profile by passing the call straight to AppPublishProfileLoader.Load.
 */
using NextUI.Publish.Model;
using NextUI.Publish.Profile;

namespace NextUI.Publish;

public class AppPublishService
{
    public AppPublishProfile LoadProfile(string repositoryRoot, string profilePath) =>
        AppPublishProfileLoader.Load(repositoryRoot, profilePath);
}

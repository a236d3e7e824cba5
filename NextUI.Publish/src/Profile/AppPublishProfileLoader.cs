using System.Text.Json;
using System.Text.Json.Serialization;

using NextUI.Publish.Model;

namespace NextUI.Publish.Profile;

public static class AppPublishProfileLoader
{
    /// <summary>
    /// Populate keeps the dictionaries the model creates, so loaded platform and property keys
    /// keep their case-insensitive comparer.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    /// <summary>
    /// Trims the path, expands "~" to the user folder and environment variables, and resolves a
    /// relative path against baseDirectory.
    /// </summary>
    public static string ExpandPath(string path, string baseDirectory)
    {
        var expanded = path.Trim();
        if (expanded == "~" || expanded.StartsWith("~/") || expanded.StartsWith("~\\"))
        {
            expanded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), expanded.Length > 2 ? expanded[2..] : "");
        }
        expanded = Environment.ExpandEnvironmentVariables(expanded);
        return Path.GetFullPath(expanded, Path.GetFullPath(baseDirectory));
    }

    public static AppPublishProfile Load(string repositoryRoot, string profilePath)
    {
        var fullPath = ExpandPath(profilePath, repositoryRoot);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Publish profile not found: {fullPath}", fullPath);
        }

        return JsonSerializer.Deserialize<AppPublishProfile>(File.ReadAllText(fullPath), JsonOptions)
            ?? throw new InvalidOperationException($"Publish profile is empty: {fullPath}");
    }
}

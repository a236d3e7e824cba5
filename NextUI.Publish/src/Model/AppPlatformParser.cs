using System.Runtime.InteropServices;

namespace NextUI.Publish.Model;

public static class AppPlatformParser
{
    /// <summary>The key of the platform in a profile's build.platforms.</summary>
    public static string ToConfigKey(AppPlatform platform) => platform switch
    {
        AppPlatform.Ios => "ios",
        AppPlatform.Android => "android",
        AppPlatform.MacCatalyst => "maccatalyst",
        AppPlatform.Windows => "windows",
        _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, "Unknown platform.")
    };
}

public static class AppArchitectureParser
{
    /// <summary>Reads "x64", "arm64" and "arm" in profile order, dropping blanks and duplicates; an unknown name throws.</summary>
    public static IReadOnlyList<AppArchitecture> ParseList(IEnumerable<string>? values)
    {
        var result = new List<AppArchitecture>();
        foreach (var value in values ?? [])
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            var architecture = TryParse(value.Trim())
                ?? throw new InvalidOperationException($"Unknown architecture '{value.Trim()}'.");
            if (!result.Contains(architecture)) result.Add(architecture);
        }
        return result;
    }

    /// <summary>The architecture after the last '-' of a runtime identifier ("ios-arm64" gives Arm64); null when blank or unknown.</summary>
    public static AppArchitecture? TryParseRuntimeIdentifier(string? runtimeIdentifier)
    {
        if (string.IsNullOrWhiteSpace(runtimeIdentifier)) return null;
        var text = runtimeIdentifier.Trim();
        return TryParse(text[(text.LastIndexOf('-') + 1)..]);
    }

    public static AppArchitecture GetCurrentHostArchitecture() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.Arm64 => AppArchitecture.Arm64,
        Architecture.Arm => AppArchitecture.Arm,
        _ => AppArchitecture.X64
    };

    private static AppArchitecture? TryParse(string value) => value.ToLowerInvariant() switch
    {
        "x64" => AppArchitecture.X64,
        "arm64" => AppArchitecture.Arm64,
        "arm" => AppArchitecture.Arm,
        _ => null
    };
}

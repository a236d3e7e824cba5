namespace Nx.Engine;

/// <summary>
/// What every command needs to know about the project it runs in: the root folder (the nearest
/// folder at or above the working directory that holds nx.json), its nx.json and the host OS.
/// </summary>
public class NxContext
{
    private ProjectType? _projectType;

    public NxContext(string rootDirectory) : this(rootDirectory, NxConfig.Load(Path.GetFullPath(rootDirectory)))
    {
    }

    private NxContext(string rootDirectory, NxConfig config)
    {
        RootDirectory = Path.GetFullPath(rootDirectory);
        Config = config;
    }

    /// <summary>
    /// A broken nx.json must not stop every command: the load error becomes one warning on
    /// stderr and an empty config is used.
    /// </summary>
    public static NxContext Create()
    {
        var root = FindRoot(Directory.GetCurrentDirectory());
        NxConfig config;
        try
        {
            config = NxConfig.Load(root);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"warning: {ex.Message}");
            config = new NxConfig();
        }
        return new NxContext(root, config);
    }

    private static string FindRoot(string start)
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "nx.json"))) return dir.FullName;
        }
        return start;
    }

    public string RootDirectory { get; }

    public NxConfig Config { get; }

    public bool IsWindows => OperatingSystem.IsWindows();
    public bool IsMac => OperatingSystem.IsMacOS();
    public bool IsLinux => OperatingSystem.IsLinux();

    /// <summary>Detected on first use only: it scans every csproj.</summary>
    public ProjectType ProjectType => _projectType ??= ProjectTypeDetector.Detect(this);

    public bool IsNextUIApp => ProjectType == ProjectType.NextUIApp;
    public bool IsNextUIFramework => ProjectType == ProjectType.NextUIFramework;
    public bool IsNextUIRelated => IsNextUIApp || IsNextUIFramework;

    public string GetProjectTypeDisplayName() => ProjectTypeDetector.GetDisplayName(ProjectType);

    /// <summary>nx.json "dist", default ~/local-nuget; "~" is the user folder, a relative path is under the root.</summary>
    public string LocalNugetFeed
    {
        get
        {
            var feed = string.IsNullOrWhiteSpace(Config.LocalNugetFeed) ? "~/local-nuget" : Config.LocalNugetFeed.Trim();
            if (feed == "~" || feed.StartsWith("~/") || feed.StartsWith("~\\"))
            {
                feed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), feed.Length > 2 ? feed[2..] : "");
            }
            return Path.GetFullPath(feed, RootDirectory);
        }
    }

    public string GetRelativePath(string path) => Path.GetRelativePath(RootDirectory, path);

    public string TestsDirectory => Path.Combine(RootDirectory, "tests");
    public string TestsPattern => "*.Tests.csproj";
    public IReadOnlyList<string> TestsExclude { get; } = ["E2E"];

    /// <summary>Test projects under TestsDirectory, skipping bin/obj; unless all, those naming an exclude token are dropped.</summary>
    public IReadOnlyList<string> GetTestProjects(bool all)
    {
        if (!Directory.Exists(TestsDirectory)) return [];
        return Directory.EnumerateFiles(TestsDirectory, TestsPattern, SearchOption.AllDirectories)
            .Where(path => !Path.GetRelativePath(TestsDirectory, path).Split('/', '\\')
                .Any(part => part.Equals("bin", StringComparison.OrdinalIgnoreCase) || part.Equals("obj", StringComparison.OrdinalIgnoreCase)))
            .Where(path => all || !TestsExclude.Any(token => Path.GetRelativePath(TestsDirectory, path).Contains(token, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();
    }
}

/*
 * Scans each Properties/launchSettings.json under the root, skipping build, package and VCS
 * folders by name, and reports profiles that set the Production environment, files that fail to
 * parse as JSON, and ports shared between files. Each profile's applicationUrl is split on ';' and
 * each URL's port goes into a map keyed by port; clashes are judged only after every file has been
 * read. HTTPS URLs only add Info entries, and only in verbose mode. The single pass message is
 * added only when nothing else was reported, so any verbose entry suppresses it.
 */
using System.Text.Json;
using Nx.Checking;
using Nx.Engine;

namespace Nx.Checking.Checkers;

/// <summary>
/// 检查 launchSettings.json 配置
/// </summary>
public class LaunchSettingsChecker : IProjectChecker
{
    public string Id => "NX-LAUNCH-001";
    public string Name => "启动配置检查";
    public string Description => "检查 launchSettings.json 端口和 HTTPS 配置";

    public bool IsApplicable(CheckContext context)
    {
        // Runs only when the context flags the root as an app project.
        return context.NxContext.IsNextUIApp;
    }

    public Task<IEnumerable<CheckResult>> CheckAsync(CheckContext context)
    {
        var results = new List<CheckResult>();
        // The sequence is lazy, so the Any test below and the loop each walk the directory tree.
        var launchSettingsFiles = FindLaunchSettings(context.NxContext.RootDirectory);

        if (!launchSettingsFiles.Any())
        {
            results.Add(CheckResult.Ok(Id, Name, "未找到 launchSettings.json (使用默认配置)"));
            return Task.FromResult<IEnumerable<CheckResult>>(results);
        }

        // Maps each port to the files and profiles that use it; a clash needs two files, so the
        // profiles of one project may share a port.
        var portsFound = new Dictionary<int, List<(string File, string Profile)>>();

        foreach (var file in launchSettingsFiles)
        {
            // Messages show the path relative to the root, while the absolute path is still passed
            // as the finding's file.
            var relativePath = context.NxContext.GetRelativePath(file);

            try
            {
                var json = File.ReadAllText(file);
                using var doc = JsonDocument.Parse(json);

                // A file without a profiles object contributes nothing and raises no finding.
                if (doc.RootElement.TryGetProperty("profiles", out var profiles))
                {
                    foreach (var profile in profiles.EnumerateObject())
                    {
                        var profileName = profile.Name;

                        // 检查 applicationUrl
                        if (profile.Value.TryGetProperty("applicationUrl", out var urls))
                        {
                            var urlList = urls.GetString()?.Split(';') ?? Array.Empty<string>();

                            foreach (var url in urlList)
                            {
                                // 提取端口
                                var port = ExtractPort(url);
                                if (port.HasValue)
                                {
                                    if (!portsFound.ContainsKey(port.Value))
                                        portsFound[port.Value] = new List<(string File, string Profile)>();
                                    portsFound[port.Value].Add((relativePath, profileName));
                                }

                                // 检查 HTTPS
                                if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (context.Verbose)
                                    {
                                        results.Add(CheckResult.Ok(Id, Name,
                                            $"HTTPS 已启用: {profileName} -> {url}"));
                                    }
                                }
                            }
                        }

                        // 检查 environmentVariables
                        if (profile.Value.TryGetProperty("environmentVariables", out var envVars))
                        {
                            if (envVars.TryGetProperty("ASPNETCORE_ENVIRONMENT", out var env))
                            {
                                var environment = env.GetString();
                                // The comparison is exact and case-sensitive, so "production" is
                                // not flagged.
                                if (environment == "Production")
                                {
                                    results.Add(CheckResult.Warning(Id, Name,
                                        $"开发配置使用了 Production 环境: {profileName}",
                                        $"文件: {relativePath}",
                                        "开发时建议使用 Development 环境",
                                        file));
                                }
                            }
                        }
                    }
                }
            }
            catch (JsonException ex)
            {
                // Only JSON syntax errors land here; the file is reported as an Error and the
                // remaining files are still checked.
                results.Add(CheckResult.Error(Id, Name,
                    $"launchSettings.json 解析失败: {relativePath}",
                    ex.Message,
                    "请检查 JSON 格式是否正确",
                    file));
            }
        }

        // 检查端口冲突
        foreach (var (port, files) in portsFound)
        {
            // Ports used by just one file are not reported, even in verbose mode.
            if (files.Select(f => f.File).Distinct().Count() > 1)
            {
                // Example: port 5000 in two projects' files gives one Warning listing each file
                // and profile on its own line; no single file is blamed, so the path is null.
                results.Add(CheckResult.Warning(Id, Name,
                    $"端口 {port} 被多个项目使用",
                    string.Join("\n", files.Select(f => $"  - {f.File} ({f.Profile})")),
                    "考虑为不同项目分配不同端口以避免冲突",
                    null));
            }
        }

        // Only reached with no findings at all, verbose Info entries included.
        if (results.Count == 0)
        {
            results.Add(CheckResult.Ok(Id, Name, "启动配置检查通过"));
        }

        return Task.FromResult<IEnumerable<CheckResult>>(results);
    }

    private IEnumerable<string> FindLaunchSettings(string rootDir)
    {
        // Names are matched case-insensitively at any depth; the root itself is never tested
        // against this set.
        var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "bin", "obj", "node_modules", ".git", "packages" };

        return EnumerateLaunchSettings(rootDir, excludeDirs);
    }

    /// <summary>
    /// Recursive lazy walk: a directory's own Properties/launchSettings.json is yielded before
    /// anything found in its subfolders, depth first.
    /// </summary>
    private IEnumerable<string> EnumerateLaunchSettings(string dir, HashSet<string> excludeDirs)
    {
        // 优先查找 Properties 目录下的 launchSettings.json
        var propertiesDir = Path.Combine(dir, "Properties");
        if (Directory.Exists(propertiesDir))
        {
            var launchSettings = Path.Combine(propertiesDir, "launchSettings.json");
            if (File.Exists(launchSettings))
            {
                yield return launchSettings;
            }
        }

        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            var dirName = Path.GetFileName(subDir);
            if (excludeDirs.Contains(dirName)) continue;

            foreach (var f in EnumerateLaunchSettings(subDir, excludeDirs))
                yield return f;
        }
    }

    private int? ExtractPort(string url)
    {
        try
        {
            var uri = new Uri(url);
            // An explicit port comes back as written; a URL without one gets the scheme default,
            // such as 443 for https.
            return uri.Port;
        }
        catch
        {
            // Relative or malformed strings, including the empty piece after a trailing ';', make
            // the constructor throw and yield no port.
            return null;
        }
    }
}

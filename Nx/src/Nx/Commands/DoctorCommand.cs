/*
 * Implements the `doctor` command, which checks a project's local development setup and prints one
 * status line per check. With --fix it also repairs some of the problems it finds. Create
 * registers the command and passes the flag to RunDoctorAsync, which runs the checks in a fixed
 * order: local NuGet feed, NuGet.Config, runtime, mobile workloads, nx.csx, agent rules, spec-kit
 * drift and Windows MAUI DPI manifests. The last three checks are split in two: Describe/Inspect
 * methods compute a result without printing, and Report methods only print it. The workload and
 * DPI checks share GetProjectFiles to find projects, taking them from the configured project list
 * or scanning the root.
 */
using System.CommandLine;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

public static class DoctorCommand
{
    /// <summary>
    /// Builds the command with a boolean --fix option, which is false when omitted, and binds its
    /// parsed value to the handler's single parameter.
    /// </summary>
    public static Command Create(NxContext context)
    {
        var command = new Command("doctor", "检查本地开发环境配置");
        var fixOption = new Option<bool>("--fix", "自动修复发现的问题");
        command.AddOption(fixOption);

        // SetHandler passes fixOption's value into the lambda in positional order, so the option
        // must stay listed after the delegate.
        command.SetHandler(async (fix) =>
        {
            await RunDoctorAsync(context, fix);
        }, fixOption);

        return command;
    }

    /// <summary>
    /// Runs every check against the shared NxContext and prints as it goes. A failing check does
    /// not stop the later ones, because each check only reports. With fix set, repairs happen
    /// inline before the next check runs.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Probes/creates filesystem entries, runs `dotnet workload`, and renders the diagnosis — real process/filesystem IO (workload/agent-rules logic covered separately).")]
    private static async Task RunDoctorAsync(NxContext context, bool fix)
    {
        await Task.CompletedTask;

        AnsiConsole.Write(new Rule("[yellow]Nx 环境诊断[/]") { Justification = Justify.Left });
        AnsiConsole.MarkupLine($"项目根目录: [green]{context.RootDirectory.EscapeMarkup()}[/]");

        // Picks the markup colour for the project type line; project types other than the two
        // NextUI kinds are shown in grey.
        string typeColor = context.ProjectType switch
        {
            ProjectType.NextUIFramework => "magenta",
            ProjectType.NextUIApp => "cyan",
            _ => "grey"
        };
        AnsiConsole.MarkupLine($"项目类型: [{typeColor}]{context.GetProjectTypeDisplayName()}[/]");

        // 1. 检查本地 NuGet 仓库
        bool localFeedExists = Directory.Exists(context.LocalNugetFeed);
        AnsiConsole.MarkupLine($"本地 NuGet 仓库: {(localFeedExists ? "[green]已就绪[/]" : "[red]未找到[/]")} ({context.LocalNugetFeed})");
        // Without --fix, a missing feed only produces a suggestion. With --fix, CreateDirectory
        // also creates any missing parent directories.
        if (!localFeedExists)
        {
            if (fix)
            {
                AnsiConsole.MarkupLine("[blue]正在自动修复: 创建本地 NuGet 仓库目录...[/]");
                Directory.CreateDirectory(context.LocalNugetFeed);
                AnsiConsole.MarkupLine("[green]✅ 修复成功。[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]建议: 在 ~/local-nuget 创建本地 NuGet 仓库目录，或运行 ./nx doctor --fix 自动创建。[/]");
            }
        }

        // 2. 检查 NuGet.Config
        string nugetConfigPath = Path.Combine(context.RootDirectory, "NuGet.Config");
        bool h2 = File.Exists(nugetConfigPath);
        AnsiConsole.MarkupLine($"全局 NuGet.Config: {(h2 ? "[green]存在[/]" : "[red]缺失[/]")}");
        // The config file is only generated when it does not exist, so an existing NuGet.Config is
        // never overwritten, even under --fix.
        if (!h2 && fix)
        {
            AnsiConsole.MarkupLine("[blue]正在自动修复: 生成标准 NuGet.Config...[/]");
            const string nugetConfigContent = """
                <?xml version="1.0" encoding="utf-8"?>
                <configuration>
                  <packageSources>
                    <clear />
                    <add key="nuget.org" value="https://api.nuget.org/v3/index.json" />
                    <add key="nextui" value="https://nuget.example/v3/index.json" />
                    <!-- local-nextui (~/local-nuget) is NOT here: NuGet does not expand ~ on Windows.
                         The ./nx launcher injects it via add-source when the directory exists.
                         For direct dotnet restore: run `dotnet nuget add source ~/local-nuget` once. -->
                  </packageSources>
                </configuration>
                """;
            File.WriteAllText(nugetConfigPath, nugetConfigContent);
            AnsiConsole.MarkupLine("[green]✅ 修复成功。[/]");
        }

        // 3. 检查运行时环境
        AnsiConsole.MarkupLine($"运行时环境: [blue]{(RuntimeInformation.FrameworkDescription)}[/]");

        // Required workloads come from the target frameworks of the project files, installed ones
        // from `dotnet workload list`. The missing list is the required entries that no installed
        // workload satisfies.
        List<string> requiredWorkloads = GetRequiredWorkloads(context.RootDirectory, context.Config);
        HashSet<string> installedWorkloads = GetInstalledWorkloads();
        List<string> missingWorkloads = GetMissingWorkloads(requiredWorkloads, installedWorkloads);
        if (missingWorkloads.Count == 0)
        {
            // An empty required list means no mobile target framework was found, which differs
            // from "all installed" and gets its own grey message.
            if (requiredWorkloads.Count == 0)
            {
                AnsiConsole.MarkupLine("[grey]移动平台 Workloads: 未检测到相关项目，跳过检查。[/]");
            }
            else
            {
                AnsiConsole.MarkupLine($"移动平台 Workloads: [green]已安装[/] ({string.Join(", ", requiredWorkloads)})");
            }
        }
        else
        {
            AnsiConsole.MarkupLine($"移动平台 Workloads: [red]缺失[/] ({string.Join(", ", missingWorkloads)})");
            if (fix)
            {
                AnsiConsole.MarkupLine("[blue]正在尝试安装缺失的 workloads...[/]");
                // Restore is run in the project root and installs whatever the projects declare,
                // not just the names in missingWorkloads.
                ProcessResult result = Shell.Run("dotnet", new[] { "workload", "restore" }, context.RootDirectory);
                if (result.ExitCode == 0)
                {
                    AnsiConsole.MarkupLine("[green]✅ Workloads 安装成功。[/]");
                }
                else if (result.Error.Contains("elevated") || result.Error.Contains("permission"))
                {
                    AnsiConsole.MarkupLine("[yellow]⚠️ 安装 workloads 需要管理员权限。请手动运行以下命令：[/]");
                    AnsiConsole.MarkupLine("[white]  sudo dotnet workload restore[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]❌ Workloads 安装失败: {result.Error.EscapeMarkup()}[/]");
                }
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]建议: 运行 [white]sudo dotnet workload restore[/] 或 [white]./nx doctor --fix[/] 安装缺失的 workloads。[/]");
            }
        }

        // 4. 检查 nx.csx 脚本
        string csxPath = Path.Combine(context.RootDirectory, "nx.csx");
        // nx.csx is optional, so a missing script is shown in yellow rather than red. With --fix a
        // sample script is written in its place.
        bool hasNxCsx = File.Exists(csxPath);
        AnsiConsole.MarkupLine($"项目脚本 (nx.csx): {(hasNxCsx ? "[green]存在[/]" : "[yellow]缺失 (可选)[/]")}");
        if (!hasNxCsx && fix)
        {
            AnsiConsole.MarkupLine("[blue]正在自动修复: 生成示例 nx.csx...[/]");
            const string csxContent = """
                // nx.csx - Project specific command extensions
                var helloCmd = new Command("hello", "一个动态加载的项目脚本示例");
                helloCmd.SetHandler(() => {
                    LogSuccess("Hello from nx.csx!");
                    AnsiConsole.MarkupLine($"当前项目名: [yellow]{Context.Config.Name.EscapeMarkup()}[/]");
                });

                RootCommand.AddCommand(helloCmd);
                """;
            File.WriteAllText(csxPath, csxContent);
            AnsiConsole.MarkupLine("[green]✅ 修复成功。[/]");
        }

        // 5. 检查 agent 规则是否过期（只报告，不阻断、不写文件）
        ReportAgentRulesStaleness(context.RootDirectory);

        // 6. 检查项目是否已订阅 spec-kit，并与项目锁做漂移对比
        ReportSpecKitStaleness(context.RootDirectory);

        // 7. Inspect Windows MAUI DPI manifests and report migration/fix needs.
        ReportWindowsMauiDpiAwareness(context.RootDirectory, context.Config);

        AnsiConsole.Write(new Rule().RuleStyle("grey"));
    }

    /// <summary>
    /// Reports spec-kit drift (PinnedNewerAvailable / FloatingBehind / UpToDate / Tampered). Silent when the project
    /// is not subscribed or the embedded bundle has no signed spec-kit.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Writes the spec-kit freshness line to the console (status logic covered via DescribeSpecKitStaleness).")]
    internal static void ReportSpecKitStaleness(string rootDir)
    {
        (string? statusLine, string? hintLine) = DescribeSpecKitStaleness(rootDir);
        // A null status means there is nothing to report, so the hint is ignored too and the
        // spec-kit check prints nothing.
        if (statusLine == null) return;
        AnsiConsole.MarkupLine(statusLine);
        if (hintLine != null) AnsiConsole.MarkupLine(hintLine);
    }

    /// <summary>
    /// Pure decision logic for the spec-kit freshness line: returns the status (null if the project is not subscribed
    /// or the manifest is missing — no output) plus an optional hint line.
    /// </summary>
    internal static (string? StatusLine, string? HintLine) DescribeSpecKitStaleness(string rootDir)
    {
        // Both early returns produce (null, null), the silent case handled by
        // ReportSpecKitStaleness.
        DocsLock lock_ = DocsLock.Load(rootDir);
        if (!lock_.IsSubscribed("spec-kit")) return (null, null);

        DocBundleManifest? manifest = DocBundleLoader.LoadManifest("spec-kit");
        if (manifest == null) return (null, null);

        // Check compares the files on disk, the embedded bundle and the lock entry. Its Status
        // selects one of the arms below.
        DocsLockEntry entry = lock_.GetOrAdd("spec-kit");
        IReadOnlyDictionary<string, string> bundleFiles = DocBundleLoader.LoadBundleFiles("spec-kit");
        // For example, a lock at version 1 pinned while the bundle embeds version 2 yields
        // PinnedNewerAvailable with the upgrade hint. A floating lock that lags behind yields
        // FloatingBehind.
        DocCheckResult result = DocSyncEngine.Check(rootDir, manifest, bundleFiles, entry);

        // Tampered (locally-edited / deleted files) in either channel: warn instead of reassuring — a tampered project
        // still holds the bundle version in the lock, so without this arm `doctor` would say "最新" while files are broken.
        return result.Status switch
        {
            DocDriftStatus.UpToDate =>
                ($"设计规范 (spec-kit): [green]最新[/] ({result.LockVersion})", null),
            DocDriftStatus.PinnedNewerAvailable =>
                ($"设计规范 (spec-kit): [blue]已钉 {result.LockVersion}[/]（有新版 {result.EmbeddedVersion}）",
                 "[grey]提示: `nx sync --upgrade --bundle spec-kit` 升级，或保持当前钉住版本。[/]"),
            DocDriftStatus.FloatingBehind =>
                ("设计规范 (spec-kit): [yellow]已过期[/]",
                 "[yellow]建议: 运行 [white]nx sync[/] 同步最新设计规范。[/]"),
            DocDriftStatus.Tampered =>
                ($"设计规范 (spec-kit): [red]managed 树被手改/缺文件[/] ({result.OffendingFile?.EscapeMarkup()})",
                 "[yellow]建议: 运行 [white]nx sync --upgrade --bundle spec-kit[/] 恢复。[/]"),
            _ => (null, null)
        };
    }

    [ExcludeFromCodeCoverage(Justification = "Writes Windows MAUI DPI inspection results to the console; discovery and classification are covered by InspectWindowsMauiDpiAwareness tests.")]
    internal static void ReportWindowsMauiDpiAwareness(string rootDir, NxConfig config)
    {
        // Only projects recognised as MAUI Windows executables count as hosts. With zero hosts the
        // check prints nothing at all.
        WindowsMauiDpiInspection inspection = InspectWindowsMauiDpiAwareness(rootDir, config);
        if (inspection.HostCount == 0) return;

        if (inspection.Issues.Count == 0)
        {
            AnsiConsole.MarkupLine($"Windows MAUI DPI awareness: [green]ready[/] ({inspection.HostCount} host(s))");
            return;
        }

        // The ratio is issues over hosts; for example, 1/3 means one of three host projects needs
        // migration. One line per offending project follows it.
        AnsiConsole.MarkupLine($"Windows MAUI DPI awareness: [yellow]migration required[/] ({inspection.Issues.Count}/{inspection.HostCount} host(s))");
        foreach (WindowsMauiDpiIssue issue in inspection.Issues)
        {
            AnsiConsole.MarkupLine($"  [yellow]-[/] {issue.ProjectPath.EscapeMarkup()}: {issue.Reason.EscapeMarkup()}");
        }
        AnsiConsole.MarkupLine("[yellow]Run [white]nx sync[/], then follow [white]docs/agents/WINDOWS-MAUI-DPI-MIGRATION-GUIDE.md[/].[/]");
    }

    /// <summary>
    /// One problem found for a host project: its path relative to the root, with forward slashes,
    /// and a readable reason.
    /// </summary>
    internal sealed record WindowsMauiDpiIssue(string ProjectPath, string Reason);

    /// <summary>
    /// HostCount counts every qualifying host, including those with no issue, so Issues.Count is
    /// never larger than HostCount.
    /// </summary>
    internal sealed record WindowsMauiDpiInspection(int HostCount, IReadOnlyList<WindowsMauiDpiIssue> Issues);

    /// <summary>
    /// Walks the candidate project files and keeps only MAUI Windows executables as hosts. For each
    /// host it resolves the ApplicationManifest references and records an issue when none proves
    /// PerMonitorV2 DPI awareness. Dynamic references that cannot be evaluated are given the
    /// benefit of the doubt.
    /// </summary>
    internal static WindowsMauiDpiInspection InspectWindowsMauiDpiAwareness(string rootDir, NxConfig config)
    {
        int hostCount = 0;
        var issues = new List<WindowsMauiDpiIssue>();

        foreach (string projectPath in GetWindowsHostProjectFiles(rootDir, config))
        {
            XDocument document;
            try
            {
                document = XDocument.Load(projectPath);
            }
            catch
            {
                // A project file that fails to load is skipped and is neither counted as a host
                // nor reported.
                continue;
            }

            // Elements are matched by LocalName, so projects with or without the MSBuild XML
            // namespace are read alike. The list is materialised once for the several scans below.
            var elements = document.Descendants().ToList();
            bool useMaui = elements.Any(element =>
                element.Name.LocalName == "UseMaui" &&
                string.Equals(element.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase));
            bool executableOutput = elements.Any(element =>
                element.Name.LocalName == "OutputType" &&
                (string.Equals(element.Value.Trim(), "Exe", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(element.Value.Trim(), "WinExe", StringComparison.OrdinalIgnoreCase)));
            bool windowsTarget = elements.Any(element =>
                (element.Name.LocalName == "TargetFramework" || element.Name.LocalName == "TargetFrameworks") &&
                element.Value.Contains("-windows", StringComparison.OrdinalIgnoreCase));

            // A project is a host only if all three hold. For example, UseMaui true, OutputType
            // WinExe and TargetFrameworks containing net8.0-windows10.0.19041.0 qualifies, while a
            // class library with the same frameworks does not.
            if (!useMaui || !executableOutput || !windowsTarget) continue;

            hostCount++;
            // Backslashes become forward slashes so the reported path reads the same on any OS,
            // for example src/App/App.csproj.
            string relativeProjectPath = Path.GetRelativePath(rootDir, projectPath).Replace('\\', '/');
            var manifestReferences = elements
                .Where(element => element.Name.LocalName == "ApplicationManifest")
                .Select(element => element.Value.Trim())
                .Where(value => value.Length > 0)
                .ToList();

            // Empty ApplicationManifest values were filtered out above, so a property present but
            // blank also counts as missing.
            if (manifestReferences.Count == 0)
            {
                issues.Add(new WindowsMauiDpiIssue(relativeProjectPath, "missing the Windows ApplicationManifest property"));
                continue;
            }

            bool hasDynamicManifestReference = false;
            bool resolvedManifestFile = false;
            bool hasPerMonitorV2Awareness = false;

            foreach (string manifestReference in manifestReferences)
            {
                // A reference containing an MSBuild property such as $(...) cannot be resolved
                // without MSBuild. It is noted and not checked.
                if (manifestReference.Contains("$(", StringComparison.Ordinal))
                {
                    hasDynamicManifestReference = true;
                    continue;
                }

                // Both slash styles are mapped to the current separator, and relative references
                // resolve against the project's directory. For example,
                // Platforms/Windows/app.manifest is looked up next to the .csproj.
                string normalisedReference = manifestReference.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                string manifestPath = Path.IsPathRooted(normalisedReference)
                    ? normalisedReference
                    : Path.Combine(Path.GetDirectoryName(projectPath)!, normalisedReference);

                if (!File.Exists(manifestPath)) continue;

                resolvedManifestFile = true;
                if (HasPerMonitorV2DpiAwareness(manifestPath))
                {
                    hasPerMonitorV2Awareness = true;
                    // The first manifest with both settings is enough, so the remaining references
                    // are not examined.
                    break;
                }
            }

            // A host is clean if any resolved manifest declares PerMonitorV2, or if any reference
            // was dynamic, even when other references failed.
            if (hasPerMonitorV2Awareness || hasDynamicManifestReference) continue;

            // resolvedManifestFile distinguishes "a file existed but lacked the settings" from "no
            // referenced file could be found on disk".
            string reason = resolvedManifestFile
                ? "application manifest does not declare true/PM and PerMonitorV2,PerMonitor"
                : "referenced application manifest file was not found";
            issues.Add(new WindowsMauiDpiIssue(relativeProjectPath, reason));
        }

        return new WindowsMauiDpiInspection(hostCount, issues);
    }

    /// <summary>
    /// Prefers projects named in the config's project list, run targets and publish targets. Only
    /// if none of those exist on disk does it fall back to GetProjectFiles.
    /// </summary>
    private static IEnumerable<string> GetWindowsHostProjectFiles(string rootDir, NxConfig config)
    {
        // Blank paths are dropped and relative paths resolve against rootDir. Duplicates differing
        // only by case collapse, so a project used by both a run and a publish target is inspected
        // once.
        var candidatePaths = config.Projects.Select(project => project.Path)
            .Concat(config.RunTargets.Values.Select(target => target.ProjectPath))
            .Concat(config.PublishTargets.Values.Select(target => target.ProjectPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path!, rootDir))
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return candidatePaths.Count > 0 ? candidatePaths : GetProjectFiles(rootDir, config);
    }

    /// <summary>
    /// Requires both a dpiAware value of exactly true/PM and a dpiAwareness value of exactly
    /// PerMonitorV2,PerMonitor, compared case-sensitively after trimming. Having only one of them
    /// returns false.
    /// </summary>
    private static bool HasPerMonitorV2DpiAwareness(string manifestPath)
    {
        try
        {
            XDocument document = XDocument.Load(manifestPath);
            bool hasDpiAwarePerMonitor = document.Descendants().Any(element =>
                element.Name.LocalName == "dpiAware" &&
                string.Equals(element.Value.Trim(), "true/PM", StringComparison.Ordinal));
            bool hasDpiAwarenessPerMonitorV2 = document.Descendants().Any(element =>
                element.Name.LocalName == "dpiAwareness" &&
                string.Equals(element.Value.Trim(), "PerMonitorV2,PerMonitor", StringComparison.Ordinal));
            return hasDpiAwarePerMonitor && hasDpiAwarenessPerMonitorV2;
        }
        catch
        {
            // An unreadable or malformed manifest is treated as lacking DPI awareness, so the
            // caller reports it as not declaring the settings.
            return false;
        }
    }

    /// <summary>
    /// Reports the freshness of the agent integration layer (AGENTS.md hash marker).
    /// Silent when legacy rule files are absent (nothing to check). Never writes files.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Writes the agent-rules freshness line to the console (staleness logic covered via DescribeAgentRulesStaleness).")]
    internal static void ReportAgentRulesStaleness(string rootDir)
    {
        (string? statusLine, string? hintLine) = DescribeAgentRulesStaleness(rootDir);
        // Null status is the silent case, with nothing printed for agent rules.
        if (statusLine == null) return;

        AnsiConsole.MarkupLine(statusLine);
        if (hintLine != null) AnsiConsole.MarkupLine(hintLine);
    }

    /// <summary>
    /// Pure decision logic for the agent-rules freshness line:
    /// returns the status (null if no legacy rule files exist — no output) plus an optional hint line.
    /// </summary>
    internal static (string? StatusLine, string? HintLine) DescribeAgentRulesStaleness(string rootDir)
    {
        // Only embeddedHash is used, and only for the up-to-date line. The second out value is
        // discarded.
        var status = SyncAgentsCommand.IsStale(rootDir, out string? embeddedHash, out _);
        // Any staleness status other than UpToDate or Stale maps to (null, null) and produces no
        // output.
        return status switch
        {
            SyncAgentsCommand.StalenessStatus.UpToDate =>
                ($"Agent 规则 (AGENTS.md): [green]最新[/] (hash={embeddedHash})", null),
            SyncAgentsCommand.StalenessStatus.Stale =>
                ("Agent 规则 (AGENTS.md): [yellow]已过期[/]",
                 "[yellow]建议: 运行 [white]nx sync-agents[/] 同步最新 agent 规则。[/]"),
            _ => (null, null)
        };
    }

    /// <summary>
    /// Parses the table printed by `dotnet workload list`. Lines before the first separator row of
    /// dashes or equals signs are skipped, and after it the first whitespace-separated token of
    /// each non-blank line is taken as a workload ID.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Runs `dotnet workload list` and parses its output — real process IO.")]
    public static HashSet<string> GetInstalledWorkloads()
    {
        // IDs are compared case-insensitively, so Maui and maui satisfy the same requirement.
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            ProcessResult result = Shell.Run("dotnet", new[] { "workload", "list" }, null, true, false);
            if (result.ExitCode == 0)
            {
                string[] lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                bool foundHeader = false;
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    // Any later separator line is also skipped and simply keeps foundHeader set.
                    if (trimmed.StartsWith("---") || trimmed.StartsWith("==="))
                    {
                        foundHeader = true;
                        continue;
                    }

                    if (!foundHeader || string.IsNullOrWhiteSpace(trimmed))
                    {
                        continue;
                    }

                    // For a row such as "maui   8.0.100/8.0.100   SDK 8.0.100", only "maui" is
                    // recorded.
                    string[] parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0)
                    {
                        installed.Add(parts[0]);
                    }
                }
            }
        }
        catch { }

        // On a thrown exception or a nonzero exit the set stays empty, so every required workload
        // will then be reported missing.
        return installed;
    }

    /// <summary>
    /// Maps target frameworks to workload names. For example,
    /// net8.0-android;net8.0-ios;net8.0-maccatalyst gives android, ios and maccatalyst. A single
    /// framework can add more than one name, and the set removes duplicates across projects.
    /// </summary>
    public static List<string> GetRequiredWorkloads(string rootDir, NxConfig config)
    {
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string projectPath in GetProjectFiles(rootDir, config))
        {
            foreach (string framework in GetTargetFrameworks(projectPath))
            {
                if (framework.Contains("-android", StringComparison.OrdinalIgnoreCase))
                {
                    required.Add("android");
                }

                if (framework.Contains("-ios", StringComparison.OrdinalIgnoreCase))
                {
                    required.Add("ios");
                }

                if (framework.Contains("-maccatalyst", StringComparison.OrdinalIgnoreCase))
                {
                    required.Add("maccatalyst");
                }
            }
        }

        // The result is sorted so the printed workload list has a stable order.
        return required.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Keeps the order of requiredWorkloads and returns an empty list when every entry is
    /// satisfied.
    /// </summary>
    public static List<string> GetMissingWorkloads(IEnumerable<string> requiredWorkloads, HashSet<string> installedWorkloads)
    {
        var missing = new List<string>();
        foreach (string required in requiredWorkloads)
        {
            if (!IsWorkloadSatisfied(required, installedWorkloads))
            {
                missing.Add(required);
            }
        }

        return missing;
    }

    /// <summary>
    /// The combined maui workload satisfies all three platforms. For example, installed {maui}
    /// leaves nothing missing, while installed {android} still leaves ios missing if it is
    /// required. Unknown names need an exact match.
    /// </summary>
    private static bool IsWorkloadSatisfied(string workload, HashSet<string> installedWorkloads)
    {
        return workload switch
        {
            "maccatalyst" => installedWorkloads.Contains("maui") || installedWorkloads.Contains("maccatalyst") || installedWorkloads.Contains("maui-maccatalyst"),
            "ios" => installedWorkloads.Contains("maui") || installedWorkloads.Contains("ios") || installedWorkloads.Contains("maui-ios"),
            "android" => installedWorkloads.Contains("maui") || installedWorkloads.Contains("android") || installedWorkloads.Contains("maui-android"),
            _ => installedWorkloads.Contains(workload)
        };
    }

    /// <summary>
    /// When the config lists projects, only those that exist are returned and the root is not
    /// scanned. Otherwise every .csproj below the root is returned except those under bin, obj or
    /// .git.
    /// </summary>
    private static IEnumerable<string> GetProjectFiles(string rootDir, NxConfig config)
    {
        if (config.Projects.Count > 0)
        {
            foreach (NxProject project in config.Projects)
            {
                string fullPath = Path.Combine(rootDir, project.Path);
                if (File.Exists(fullPath))
                {
                    yield return fullPath;
                }
            }

            // Stops here even if none of the configured paths exist, so an empty result does not
            // trigger the directory scan.
            yield break;
        }

        foreach (string csproj in Directory.EnumerateFiles(rootDir, "*.csproj", SearchOption.AllDirectories))
        {
            if (IsIgnoredPath(csproj))
            {
                continue;
            }

            yield return csproj;
        }
    }

    /// <summary>
    /// Matches whole path segments after converting separators to slashes. For example,
    /// /repo/src/App/obj/Debug/App.csproj is ignored, but /repo/binaries/App.csproj is kept.
    /// </summary>
    private static bool IsIgnoredPath(string path)
    {
        string normalized = path.Replace(Path.DirectorySeparatorChar, '/');
        return normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/.git/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the root element's namespace so both plain SDK projects and namespaced legacy projects
    /// are read. Only the first TargetFramework and first TargetFrameworks elements are looked at.
    /// </summary>
    private static IEnumerable<string> GetTargetFrameworks(string projectPath)
    {
        try
        {
            XDocument document = XDocument.Load(projectPath);
            XNamespace ns = document.Root?.Name?.Namespace ?? XNamespace.None;
            string? singleTargetFramework = document.Descendants(ns + "TargetFramework").FirstOrDefault()?.Value;
            string? multipleTargetFrameworks = document.Descendants(ns + "TargetFrameworks").FirstOrDefault()?.Value;

            // TargetFrameworks takes precedence. For example, " net8.0-android ; net8.0-ios ;"
            // splits into net8.0-android and net8.0-ios, with empty entries dropped and whitespace
            // trimmed.
            if (!string.IsNullOrWhiteSpace(multipleTargetFrameworks))
            {
                return multipleTargetFrameworks.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }

            if (!string.IsNullOrWhiteSpace(singleTargetFramework))
            {
                return new[] { singleTargetFramework.Trim() };
            }
        }
        catch
        {
            // Ignore malformed project files and continue the diagnosis.
        }

        // Reached for a malformed file or one with neither property, so such projects add no
        // required workloads.
        return Array.Empty<string>();
    }
}

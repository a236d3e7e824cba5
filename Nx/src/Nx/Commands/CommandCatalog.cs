/*
 * Defines the console commands for icon asset handling, identity tooling and workspace
 * initialisation, each built by a static `Create` method that returns a `System.CommandLine`
 * command. The icon subcommands hand the workspace root and an optional config path to an icon
 * pipeline and print what it returns. Initialisation runs in a fixed order: it writes an `nx.json`
 * template if none exists, then `UpdateRunTargets` reloads that file and merges in run targets
 * found from `.csproj` files, and last it writes the launcher scripts. Run-target keys, ignored
 * folders and ports come from the small internal helpers at the end.
 */
using System.CommandLine;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

public static class IconCommand {
    /// <summary>
    /// Groups scan, build and verify under one `icons` command. Each subcommand creates its own
    /// root and config options, so every subcommand accepts the same flags.
    /// </summary>
    public static Command Create(NxContext context) {
        var command = new Command("icons", "扫描、验证并生成 NextUI 图标子集");
        command.AddCommand(CreateScanCommand(context));
        command.AddCommand(CreateBuildCommand(context));
        command.AddCommand(CreateVerifyCommand(context));
        return command;
    }

    private static Command CreateScanCommand(NxContext context) {
        var command = new Command("scan", "扫描项目中的静态图标引用");
        var root = CreateRootOption(context);
        var config = CreateConfigOption();
        var output = new Option<string?>("--output", "把扫描结果写入 JSON 文件");
        command.AddOption(root);
        command.AddOption(config);
        command.AddOption(output);
        // The handler parameters are bound by position to `root`, `config` and `output`, in the
        // order they are passed after the lambda.
        command.SetHandler((string workspaceRoot, string? configPath, string? outputPath) => {
            var pipeline = new Nx.Icons.IconAssetPipeline();
            var scan = pipeline.Scan(workspaceRoot, configPath);
            WriteScanSummary(scan);
            if (!string.IsNullOrWhiteSpace(outputPath)) {
                // A relative output path is resolved against the workspace root, not the process
                // working directory, so `--output scan.json` lands inside the scanned project.
                var fullPath = System.IO.Path.IsPathRooted(outputPath) ? outputPath : System.IO.Path.Combine(workspaceRoot, outputPath);
                // The parent folder is created first because `WriteAllText` does not create
                // missing directories.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath)!);
                // Web defaults give camelCase property names. `WriteIndented` keeps the JSON
                // readable.
                System.IO.File.WriteAllText(fullPath, System.Text.Json.JsonSerializer.Serialize(scan, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true }));
                AnsiConsole.MarkupLine("[green]已写入扫描结果:[/] " + Markup.Escape(fullPath));
            }
        }, root, config, output);
        return command;
    }

    private static Command CreateBuildCommand(NxContext context) {
        var command = new Command("build", "生成图标子集 manifest 和自定义 SVG sprite");
        var root = CreateRootOption(context);
        var config = CreateConfigOption();
        var output = new Option<string>("--output", () => "artifacts/icons", "输出目录");
        command.AddOption(root);
        command.AddOption(config);
        command.AddOption(output);
        command.SetHandler((string workspaceRoot, string? configPath, string outputDirectory) => {
            var pipeline = new Nx.Icons.IconAssetPipeline();
            // Like the scan output, the default `artifacts/icons` is taken relative to the
            // workspace root.
            var fullOutput = System.IO.Path.IsPathRooted(outputDirectory) ? outputDirectory : System.IO.Path.Combine(workspaceRoot, outputDirectory);
            var result = pipeline.Build(workspaceRoot, fullOutput, configPath);
            AnsiConsole.MarkupLine("[green]图标子集 manifest:[/] " + Markup.Escape(result.ManifestPath));
            // The sprite line is printed only when the pipeline reports a sprite path.
            if (!string.IsNullOrWhiteSpace(result.CustomSpritePath)) {
                AnsiConsole.MarkupLine("[green]自定义 SVG sprite:[/] " + Markup.Escape(result.CustomSpritePath));
            }
            AnsiConsole.MarkupLine($"[grey]图标引用 {result.IconCount} 个，自定义图标 {result.CustomIconCount} 个[/]");
        }, root, config, output);
        return command;
    }

    private static Command CreateVerifyCommand(NxContext context) {
        var command = new Command("verify", "验证图标引用、fallback 和 Pro 授权边界");
        var root = CreateRootOption(context);
        var config = CreateConfigOption();
        command.AddOption(root);
        command.AddOption(config);
        command.SetHandler((string workspaceRoot, string? configPath) => {
            var pipeline = new Nx.Icons.IconAssetPipeline();
            // The scan summary and all diagnostics are printed before the success check, so a
            // failing run still shows every problem found.
            var verification = pipeline.Verify(workspaceRoot, configPath);
            WriteScanSummary(verification.Scan);
            foreach (var diagnostic in verification.Diagnostics) {
                // Only Error diagnostics are shown in red. Every other severity falls back to
                // yellow.
                var severity = diagnostic.Severity == Nx.Icons.IconDiagnosticSeverity.Error ? "red" : "yellow";
                // The location suffix is left out when a diagnostic has no source file, so the
                // line number is printed only together with a file.
                var location = string.IsNullOrWhiteSpace(diagnostic.SourceFile) ? "" : $" {diagnostic.SourceFile}:{diagnostic.Line}";
                AnsiConsole.MarkupLine($"[{severity}]{diagnostic.Severity}[/] {diagnostic.Code}: {Markup.Escape(diagnostic.Name)}{Markup.Escape(location)} - {Markup.Escape(diagnostic.Message)}");
            }
            if (!verification.Success) {
                // A failed verification is reported by throwing rather than by returning normally,
                // so the command ends as an error after its diagnostics have been written.
                throw new InvalidOperationException("Icon verification failed.");
            }
            AnsiConsole.MarkupLine("[green]图标验证通过[/]");
        }, root, config);
        return command;
    }

    private static Option<string> CreateRootOption(NxContext context)
        => new Option<string>("--root", () => context.RootDirectory, "要扫描的项目根目录");

    private static Option<string?> CreateConfigOption()
        => new Option<string?>("--config", "图标配置文件，默认使用 nextui.icons.json");

    private static void WriteScanSummary(Nx.Icons.IconScanResult scan) {
        // Names are counted case-insensitively. For example, references `Home`, `home` and
        // `Search` give 3 references but 2 unique names.
        var uniqueNames = scan.References.Select(reference => reference.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        AnsiConsole.MarkupLine("[blue]扫描根目录:[/] " + Markup.Escape(scan.RootDirectory));
        AnsiConsole.MarkupLine($"[blue]图标引用:[/] {scan.References.Count} 处，{uniqueNames} 个唯一名称");
        AnsiConsole.MarkupLine("[blue]默认 provider/style:[/] " + Markup.Escape(scan.Config.ProviderId) + " / " + Markup.Escape(scan.Config.StyleId));
        // The custom icon line is printed only when the config lists at least one custom icon.
        if (scan.Config.CustomIcons.Count > 0) {
            AnsiConsole.MarkupLine($"[blue]自定义图标:[/] {scan.Config.CustomIcons.Count} 个");
        }
    }
}

public static class IdentityCommand {
    public static Command Create(NxContext context) {
        var command = new Command("identity", "NextUI Identity 管理工具");

        command.AddCommand(Identity.IdentityInitCommand.Create(context));
        command.AddCommand(Identity.IdentityDemoCommand.Create(context));
        command.AddCommand(Identity.IdentityDoctorCommand.Create(context));

        // The handler runs only when `identity` is invoked without a subcommand, and it prints a
        // usage summary of the subcommands and their flags.
        command.SetHandler(() => {
            AnsiConsole.MarkupLine("[bold]nx identity[/] - NextUI Identity Management Tools");
            AnsiConsole.MarkupLine("");
            AnsiConsole.MarkupLine("[yellow]Usage:[/]");
            AnsiConsole.MarkupLine("  nx identity init              Interactive configuration wizard");
            AnsiConsole.MarkupLine("  nx identity init --mock       Initialize with Mock mode (for demo/testing)");
            AnsiConsole.MarkupLine("  nx identity init --keycloak   Initialize with Keycloak integration");
            AnsiConsole.MarkupLine("  nx identity init --auth0      Initialize with Auth0 integration");
            AnsiConsole.MarkupLine("  nx identity init --azure-ad   Initialize with Azure AD integration");
            AnsiConsole.MarkupLine("  nx identity demo              Start Identity demo environment");
            AnsiConsole.MarkupLine("  nx identity doctor            Check local identity configuration and runtime");
            AnsiConsole.MarkupLine("  nx identity demo --stop       Stop demo environment");
            AnsiConsole.MarkupLine("  nx identity demo --verify-data Verify DataServer catalog/tables");
            AnsiConsole.MarkupLine("  nx identity demo --ci-check    Run PostgreSQL DataServer regression checks");
            AnsiConsole.MarkupLine("  nx identity demo --reset-data  Reset local PostgreSQL demo data");
            AnsiConsole.MarkupLine("  nx identity demo --backup-data <file> Backup local PostgreSQL demo data");
            AnsiConsole.MarkupLine("  nx identity demo --restore-data <file> Restore local PostgreSQL demo data");
            AnsiConsole.MarkupLine("");
            AnsiConsole.MarkupLine("[grey]Tip: Use [white]nx identity <command> --help[/] for detailed help.[/]");
        });

        return command;
    }
}

public static class InitCommand {
    public static Command Create(NxContext context) {
        var command = new Command("init", "在当前工程中初始化 Nx 工具链与政策");
        command.SetHandler(async () => {
            await RunInitAsync(context);
        });
        return command;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Creates nx.json and launcher scripts on disk — filesystem IO (config building / run-target detection covered separately).")]
    private static async Task RunInitAsync(NxContext context) {
        // Completes at once. It only gives the otherwise synchronous body an awaitable form for
        // the async handler.
        await Task.CompletedTask;

        AnsiConsole.Write(new Rule("[yellow]Nx 初始化[/]"));

        // Uses the process working directory, not `context.RootDirectory`, so init acts on the
        // folder it is started from.
        var rootDir = Directory.GetCurrentDirectory();
        var nxJsonPath = Path.Combine(rootDir, "nx.json");


        // 只在 nx.json 不存在时创建模板，并同时写入 runTargets
        if (!File.Exists(nxJsonPath)) {
            AnsiConsole.MarkupLine("[blue]正在生成 nx.json 配置...[/]");
            var folderName = Path.GetFileName(rootDir);
            var initialConfig = BuildInitialConfig(rootDir, folderName);

            File.WriteAllText(nxJsonPath, initialConfig);

            AnsiConsole.MarkupLine("[green]✅ nx.json 已创建。[/]");
        }
        else {

            AnsiConsole.MarkupLine("[grey]检测到已有 nx.json，准备补全 runTargets...[/]");
        }

        // 确保 runTargets 存在
        UpdateRunTargets(rootDir);

        // The bash launcher is handled only on non-Windows hosts. The PowerShell launcher below is
        // handled on every host.
        if (!context.IsWindows) {
            var shellNxPath = Path.Combine(rootDir, "nx");
            // The status is worked out before writing, because once the write has run a check of
            // the file would describe the new content, not the old.
            var previousShellStatus = !File.Exists(shellNxPath) || NxLauncherScripts.IsRecognizedLauncherScript(shellNxPath)
                ? "脚本"
                : "自定义脚本";
            NxLauncherScripts.WriteLauncherScripts(rootDir, includeBash: true, includePowerShell: false, overwriteRecognizedScripts: true);
            AnsiConsole.MarkupLine(previousShellStatus == "脚本" ? "[green]✅ nx 脚本已更新。[/]" : "[grey]检测到自定义 nx 脚本，已保留。[/]");
        }

        var psNxPath = Path.Combine(rootDir, "nx.ps1");
        var previousPsStatus = !File.Exists(psNxPath) || NxLauncherScripts.IsRecognizedLauncherScript(psNxPath)
            ? "脚本"
            : "自定义脚本";
        NxLauncherScripts.WriteLauncherScripts(rootDir, includeBash: false, includePowerShell: true, overwriteRecognizedScripts: true);
        AnsiConsole.MarkupLine(previousPsStatus == "脚本" ? "[green]✅ nx.ps1 脚本已更新。[/]" : "[grey]检测到自定义 nx.ps1 脚本，已保留。[/]");

        AnsiConsole.MarkupLine("[green]✨ Nx 初始化完成！[/]");
        AnsiConsole.MarkupLine("[grey]提示: NextUI 包将从 https://nuget.packages.example 获取。[/]");
        AnsiConsole.Write(new Rule().RuleStyle("grey"));
    }

    /// <summary>
    /// 自动探测工程结构并写入 nx.json 的 runTargets 字段。
    /// 拥有完整的探测逻辑：扫描 .csproj、读取 launchSettings.json 端口、推断 runTargets。
    /// </summary>
    internal static void UpdateRunTargets(string rootDir) {
        // Loads the existing config, so any targets already in it, including the template's, are
        // kept and extended rather than replaced.
        var config = NxConfig.Load(rootDir);

        // Guards against a config whose `RunTargets` was never set.
        config.RunTargets ??= new Dictionary<string, NxRunTarget>();

        var csprojFiles = Directory.EnumerateFiles(rootDir, "*.csproj", SearchOption.AllDirectories)
            .Where(path => !IsIgnoredPath(path))
            .ToList();

        // With no usable project, the method returns before writing, so `nx.json` is left exactly
        // as it was loaded.
        if (csprojFiles.Count == 0) {
            AnsiConsole.MarkupLine("[grey]未检测到可用的 .csproj 项目，跳过 runTargets 生成。[/]");
            return;
        }

        foreach (var projectFile in csprojFiles) {
            // Relative paths use the host separator, the same as the `Path.Combine` paths in the
            // template, so template entries match on the host that wrote them.
            var projectPath = Path.GetRelativePath(rootDir, projectFile);
            var port = TryGetLaunchSettingsPort(Path.GetDirectoryName(projectFile)!);

            var existing = config.RunTargets
                .Where(kvp => string.Equals(kvp.Value.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // An existing target is never rewritten. Only a missing port is filled in, so user-set
            // ports win. When several targets point at the same project, only the first is
            // touched.
            if (existing.Count > 0) {
                var target = existing.First().Value;
                if (!target.Port.HasValue && port.HasValue) target.Port = port;
                continue;
            }

            // The key is the project file name in lower case. For example, `Api.csproj` gives
            // `api`, or `api-2` if `api` is already taken.
            var baseKey = Path.GetFileNameWithoutExtension(projectFile).ToLowerInvariant();
            var key = EnsureUniqueKey(config.RunTargets, baseKey);

            config.RunTargets[key] = new NxRunTarget {
                ProjectPath = projectPath,
                Port = port
            };
        }

        // The whole config is serialised with default options and replaces `nx.json`, so values
        // that `NxConfig` does not hold are not written back.
        var json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(rootDir, "nx.json"), json);

        AnsiConsole.MarkupLine("[green]✅ runTargets 已更新。[/]");
    }

    private static string BuildInitialConfig(string rootDir, string projectName) {
        // Builds the template text only and does not write it. The caller writes it.
        var config = new NxConfig {
            Name = projectName,
            LocalNugetFeed = "~/local-nuget"
        };

        // 自动探测常见的 Client/Server 结构
        var serverProject = projectName + ".csproj";
        var clientProject = Path.Combine("Client", projectName + ".Client.csproj");

        // A project entry is added only when its file exists at the expected spot. The server
        // entry lists the client id as a dependency even if no client project is found.
        if (File.Exists(Path.Combine(rootDir, serverProject))) {
            config.Projects.Add(new NxProject {
                Id = projectName,
                Path = serverProject,
                Dependencies = new List<string> { projectName + ".client" }
            });
        }

        if (File.Exists(Path.Combine(rootDir, clientProject))) {
            config.Projects.Add(new NxProject {
                Id = projectName + ".client",
                Path = clientProject,
                Dependencies = new List<string>(),
            });
        }

        // Both run targets are written whether or not their files exist. For a folder named `Shop`
        // this gives `shop` at `Shop.csproj` with port 5050, and `shop.client` at
        // `Client/Shop.Client.csproj` with no port.
        config.RunTargets = new Dictionary<string, NxRunTarget> {
            [projectName.ToLowerInvariant()] = new NxRunTarget { ProjectPath = serverProject, Port = 5050 },
            [(projectName + ".client").ToLowerInvariant()] = new NxRunTarget { ProjectPath = clientProject }
        };

        return System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    internal static bool IsIgnoredPath(string path) {
        // Separators are normalised to `/` so a single check works on every host.
        var normalized = path.Replace(Path.DirectorySeparatorChar, '/');
        // Matches only whole folder names with a slash on each side. For example,
        // `/repo/App/obj/Debug/App.csproj` is skipped, but `/repo/binary/App.csproj` is not.
        return normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/.git/", StringComparison.OrdinalIgnoreCase);
    }

    internal static string EnsureUniqueKey(Dictionary<string, NxRunTarget> targets, string baseKey) {
        if (!targets.ContainsKey(baseKey)) return baseKey;
        // Suffixes start at 2 and count up to the first free one. With `web` and `web-2` taken,
        // the result is `web-3`.
        var index = 2;
        while (targets.ContainsKey($"{baseKey}-{index}")) index++;
        return $"{baseKey}-{index}";
    }

    /// <summary>
    /// Returns the first usable port in profile order, or null if there is no settings file, no
    /// profiles, or no parsable URL.
    /// </summary>
    internal static int? TryGetLaunchSettingsPort(string projectDir) {
        var launchSettings = Path.Combine(projectDir, "Properties", "launchSettings.json");
        if (!File.Exists(launchSettings)) return null;
        try {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(launchSettings));
            if (!doc.RootElement.TryGetProperty("profiles", out var profiles)) return null;
            foreach (var profile in profiles.EnumerateObject()) {
                if (!profile.Value.TryGetProperty("applicationUrl", out var urlsEl)) continue;
                var urlsString = urlsEl.GetString();
                if (string.IsNullOrWhiteSpace(urlsString)) continue;
                var urls = urlsString.Split(';', StringSplitOptions.RemoveEmptyEntries);
                foreach (var url in urls) {
                    // A URL without an explicit port yields its scheme's default port through
                    // `Uri`, such as 443 for https.
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Port > 0) return uri.Port;
                }
            }
        } catch { return null; }
        return null;
    }
}

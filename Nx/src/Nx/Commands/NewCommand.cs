/*
 * Creates a new project from a template through the dotnet CLI, then sets up the Nx toolchain
 * inside it. RunNewAsync maps a template alias to its short name and checks whether "dotnet new
 * list" knows it. If not, it installs the template package from a remote feed and, if that fails,
 * from the newest package in the local feed folder. It then runs "dotnet new" with the optional
 * name and output. On success, InitializeToolchain writes nx.json, launcher scripts, a sample
 * nx.csx and the spec-kit bundle into the project directory. That directory is worked out here to
 * match where dotnet new writes, since InitializeToolchain does nothing if the directory is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands
{
    public static class NewCommand
    {
        public static Command Create(NxContext context)
        {
            var command = new Command("new", "基于 NextUI 模版创建新项目");

            // The template argument is required; the alias list in the description matches the
            // keys of ResolveTemplateShortName.
            var templateArg = new Argument<string>("template", "模版名称: web-admin, public-site, maui-app");
            var nameOption = new Option<string>(new[] { "-n", "--name" }, "项目名称");
            var outputOption = new Option<string>(new[] { "-o", "--output" }, "输出目录");

            command.AddArgument(templateArg);
            command.AddOption(nameOption);
            command.AddOption(outputOption);

            command.SetHandler(async (template, name, output) =>
            {
                await RunNewAsync(context, template, name, output);
            }, templateArg, nameOption, outputOption);

            return command;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Installs/creates a project via the dotnet CLI and writes toolchain files — real process/filesystem IO (template-name/app-key/version helpers covered separately).")]
        private static async Task RunNewAsync(NxContext context, string template, string? name, string? output)
        {
            // This is the method's only await; everything after it runs through synchronous Shell
            // calls.
            await Task.CompletedTask;
            AnsiConsole.Write(new Rule("[yellow]NextUI 项目创建[/]"));

            // 1. 智能解析模版名称
            var targetShortName = ResolveTemplateShortName(template);

            // 2. 检查并安装模版
            var checkList = Shell.Run("dotnet", new[] { "new", "list", targetShortName }, null, true, true);
            // A template counts as available only if the list command exits with 0 and its output
            // contains the short name as a plain substring.
            if (checkList.ExitCode != 0 || !checkList.Output.Contains(targetShortName))
            {
                AnsiConsole.MarkupLine($"[yellow]提示: 模版 '{targetShortName}' 未安装或不可用。[/]");
                
                var installed = false;
                
                // 优先从公共的可信 NuGet 源进行安装
                var remoteSource = "https://nuget.templates.example/v3/index.json";
                AnsiConsole.MarkupLine($"[blue]正在从 NuGet 服务器安装最新模版...[/]");
                // The package is installed by id from the remote feed, and success is judged only
                // by the exit code.
                var remoteResult = Shell.Run("dotnet", new[] { "new", "install", "NextUI.Templates", "--nuget-source", remoteSource }, null, true, true);
                if (remoteResult.ExitCode == 0)
                {
                    installed = true;
                    AnsiConsole.MarkupLine("[green]✅ 从 NuGet 服务器安装成功。[/]");
                }

                // 降级：尝试从本地仓库查找并安装（兼容离线开发环境）
                if (!installed && Directory.Exists(context.LocalNugetFeed))
                {
                    AnsiConsole.MarkupLine("[blue]正在尝试从本地仓库安装...[/]");
                    // Only files matching the package-name pattern in the local feed folder are
                    // considered.
                    var nupkgFiles = Directory.GetFiles(context.LocalNugetFeed, "NextUI.Templates.*.nupkg");
                    // Picks the highest parsed version, the release before a prerelease of the same
                    // number. Files whose version cannot be parsed are skipped, so the result is
                    // null if none parse.
                    var latestPackage = nupkgFiles
                        .Select(f => new { Path = f, Version = ExtractNuGetVersion(f) })
                        .Where(x => x.Version != null)
                        .OrderByDescending(x => x.Version)
                        .ThenBy(x => Path.GetFileNameWithoutExtension(x.Path)["NextUI.Templates.".Length..].Contains('-'))
                        .Select(x => x.Path)
                        .FirstOrDefault();

                    if (latestPackage != null)
                    {
                        AnsiConsole.MarkupLine($"找到模版包: [green]{Path.GetFileName(latestPackage)}[/]");
                        // installed takes the boolean result of the local install, so a failed
                        // install still leads to the error below.
                        installed = Shell.Dotnet(new[] { "new", "install", latestPackage });
                    }
                }

                // If neither source worked, the method returns before dotnet new is run.
                if (!installed)
                {
                    AnsiConsole.MarkupLine("[red]错误: 无法安装 NextUI.Templates 模版包。[/]");
                    AnsiConsole.MarkupLine("[grey]请检查网络连接，或运行 ./nx publish 打包到本地。[/]");
                    return;
                }
            }

            // 3. 构建 dotnet new 命令
            var args = new List<string> { "new", targetShortName };
            
            // This mirrors where dotnet new puts the project: "-n Shop" alone gives the current
            // directory plus "Shop", and "-o" overrides that with its own full path.
            var finalOutputDir = Directory.GetCurrentDirectory();
            if (!string.IsNullOrEmpty(name))
            {
                args.Add("-n");
                args.Add(name);
                finalOutputDir = Path.Combine(finalOutputDir, name);
            }
            if (!string.IsNullOrEmpty(output))
            {
                args.Add("-o");
                args.Add(output);
                // GetFullPath resolves a relative output against the current directory, the same
                // base dotnet new uses.
                finalOutputDir = Path.GetFullPath(output);
            }

            AnsiConsole.MarkupLine($"[blue]正在创建项目...[/]");
            if (Shell.Dotnet(args.ToArray()))
            {
                AnsiConsole.MarkupLine("[green]✅ 项目创建成功！[/]");
                // When no name was given, the project name falls back to the last segment of the
                // output directory, which is also used to find the csproj files.
                InitializeToolchain(context, finalOutputDir, name ?? Path.GetFileName(finalOutputDir), targetShortName);
            }
            else
            {
                AnsiConsole.MarkupLine("[red]❌ 项目创建失败。[/]");
            }
            AnsiConsole.Write(new Rule().RuleStyle("grey"));
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Writes nx.json and launcher/script files to disk — filesystem IO (app-key resolution covered separately).")]
        private static void InitializeToolchain(NxContext context, string targetDir, string projectName, string templateName)
        {
            // If the computed directory does not exist, the method returns without writing
            // anything or reporting it.
            if (!Directory.Exists(targetDir)) return;

            AnsiConsole.MarkupLine("[blue]正在初始化 Nx 工具链...[/]");

            var nxJsonPath = Path.Combine(targetDir, "nx.json");
            // MAUI is detected by a case-insensitive substring of the template short name, not by
            // inspecting the created files.
            bool isMaui = templateName.Contains("maui", StringComparison.OrdinalIgnoreCase);

            // 探测 Client / WebHost 子项目的 csproj 是否存在
            bool hasClient = File.Exists(Path.Combine(targetDir, "Client", $"{projectName}.Client.csproj"));
            // Both probes assume subfolders and csproj names follow the "{name}.Client" and
            // "{name}.WebHost" pattern.
            bool hasWebHost = File.Exists(Path.Combine(targetDir, "WebHost", $"{projectName}.WebHost.csproj"));

            string content;
            // This chooses among three layouts: MAUI with a WebHost gets the multi-platform
            // config, other MAUI or client-less projects get a single app target, and the rest get
            // the app plus a client dependency.
            if (isMaui || !hasClient)
            {
                if (isMaui && hasWebHost)
                {
                    // For project "Shop" this gives app key "shop" and default profile
                    // "shop.publish.json", used as the single publish target.
                    var appKey = ResolveDefaultAppKey(projectName);
                    var defaultProfile = $"{appKey}.publish.json";
                    // In this interpolated verbatim string, doubled braces produce literal JSON
                    // braces and doubled quotes produce literal quotes.
                    content = $@"{{
  ""name"": ""{projectName}"",
  ""projectType"": ""nextui-app"",
  ""dist"": ""~/local-nuget"",
  ""projects"": [
    {{ ""id"": ""{projectName}"", ""path"": ""{projectName}.csproj"", ""dependencies"": [] }},
    {{ ""id"": ""{projectName}.web"", ""path"": ""WebHost/{projectName}.WebHost.csproj"", ""dependencies"": [] }},
    {{ ""id"": ""{projectName}.linux"", ""path"": ""LinuxHost/{projectName}.Linux.csproj"", ""dependencies"": [] }}
  ],
  ""runTargets"": {{
    ""maui"": {{
      ""project"": ""{projectName}.csproj""
    }},
    ""maui-ios"": {{
      ""project"": ""{projectName}.csproj"",
      ""platform"": ""ios""
    }},
    ""maui-android"": {{
      ""project"": ""{projectName}.csproj"",
      ""platform"": ""android""
    }},
    ""maui-windows"": {{
      ""project"": ""{projectName}.csproj"",
      ""platform"": ""windows""
    }},
    ""maui-linux"": {{
      ""project"": ""LinuxHost/{projectName}.Linux.csproj""
    }},
    ""maui-web"": {{
      ""project"": ""WebHost/{projectName}.WebHost.csproj"",
      ""port"": 5100
    }},
    ""app"": {{
      ""project"": ""{projectName}.csproj""
    }}
  }},
  ""publishTargets"": {{
    ""{appKey}"": {{
      ""type"": ""app"",
      ""project"": ""{projectName}.csproj"",
      ""profile"": ""{defaultProfile}"",
      ""displayName"": ""{projectName}""
    }}
  }}
}}";
                }
                else
                {
                    // The fallback config lists only the root csproj with one "app" run target.
                    content = $@"{{
  ""name"": ""{projectName}"",
  ""dist"": ""~/local-nuget"",
  ""projects"": [
    {{ ""id"": ""{projectName}"", ""path"": ""{projectName}.csproj"", ""dependencies"": [] }}
  ],
  ""runTargets"": {{
    ""app"": {{
      ""project"": ""{projectName}.csproj""
    }}
  }}
}}";
                }
            }
            else
            {
                // Here the root project depends on the client project, and the app target sets
                // port 5050.
                content = $@"{{
  ""name"": ""{projectName}"",
  ""dist"": ""~/local-nuget"",
  ""projects"": [
    {{ ""id"": ""{projectName}"", ""path"": ""{projectName}.csproj"", ""dependencies"": [""{projectName}.client""] }},
    {{ ""id"": ""{projectName}.client"", ""path"": ""Client/{projectName}.Client.csproj"" }}
  ],
  ""runTargets"": {{
    ""app"": {{
      ""project"": ""{projectName}.csproj"",
      ""args"": [],
      ""port"": 5050
    }},
    ""client"": {{
      ""project"": ""Client/{projectName}.Client.csproj"",
      ""args"": []
    }}
  }}
}}";
            }
            // Any nx.json already in the directory is overwritten.
            File.WriteAllText(nxJsonPath, content);
            AnsiConsole.MarkupLine("  [grey]-[/] 生成 nx.json");

            // 生成 nx 跳板脚本 (以便在生成项目下直接使用 ./nx 调用局部 CLI)
            if (!context.IsWindows)
            {
                // The Bash launcher is written only when not running on Windows, while the
                // PowerShell one below is always written.
                NxLauncherScripts.WriteLauncherScripts(targetDir, includeBash: true, includePowerShell: false, overwriteRecognizedScripts: true);
                AnsiConsole.MarkupLine("  [grey]-[/] 生成 nx 跳板脚本 (Bash)");
            }
            NxLauncherScripts.WriteLauncherScripts(targetDir, includeBash: false, includePowerShell: true, overwriteRecognizedScripts: true);
            AnsiConsole.MarkupLine("  [grey]-[/] 生成 nx.ps1 跳板脚本 (PowerShell)");

            // 生成 nx.csx 并包含示例命令
            var csxPath = Path.Combine(targetDir, "nx.csx");
            // The generated script registers one sample "hello" subcommand on RootCommand.
            var csxContent = $@"// nx.csx - Project specific command extensions for {projectName}
var helloCmd = new Command(""hello"", ""示例自定义命令"");
helloCmd.SetHandler(() => {{
    LogSuccess(""Hello from {projectName} nx.csx!"");
}});

RootCommand.AddCommand(helloCmd);
";
            File.WriteAllText(csxPath, csxContent);
            AnsiConsole.MarkupLine("  [grey]-[/] 生成 nx.csx 脚本模板");

            // 自动安装设计规范（spec-kit 模板 + 项目首个 feature 工作区）
            try
            {
                // The bundle is installed for real (not a preview) and reports to the console. Any
                // exception is downgraded to a warning so project creation still counts as successful.
                SyncCommand.AddBundle(targetDir, projectName, "spec-kit", preview: false, console: AnsiConsole.Console);
                // This line is printed only when AddBundle returned without throwing.
                AnsiConsole.MarkupLine("  [grey]-[/] 安装 spec-kit 设计规范 (docs/specs/kit + app)");
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"  [yellow]- 跳过 spec-kit 安装: {Markup.Escape(ex.Message)}（之后可运行 nx sync --add spec-kit）[/]");
            }

            AnsiConsole.MarkupLine("[green]✅ Nx 工具链初始化完成。[/]");
        }

        /// <summary>
        /// 将别名模版名称映射为 NuGet 包内真实的 ShortName
        /// </summary>
        internal static string ResolveTemplateShortName(string template)
        {
            // The alias match ignores case, so "Web-Admin" maps to "nextui-web-admin"; unknown
            // names such as "custom" pass through unchanged, keeping their casing.
            return template.ToLowerInvariant() switch
            {
                "web-admin" => "nextui-web-admin",
                "public-site" => "nextui-public-site",
                "maui-app" => "nextui-maui-app",
                _ => template
            };
        }

        /// <summary>
        /// "  Shop " becomes "shop"; a null, empty or whitespace name gives "app".
        /// </summary>
        internal static string ResolveDefaultAppKey(string projectName)
        {
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                return projectName.Trim().ToLowerInvariant();
            }

            return "app";
        }

        private static Version? ExtractNuGetVersion(string filePath)
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            // The prefix check is case-sensitive; any other file name gives null and is skipped by
            // the caller.
            if (fileName.StartsWith("NextUI.Templates."))
            {
                var versionPart = fileName.Substring("NextUI.Templates.".Length);
                // 去掉可能存在的后缀（比如 -beta）
                var dashIndex = versionPart.IndexOf('-');
                // The prerelease suffix is dropped before parsing. As a result "1.2.3-beta" and
                // "1.2.3" compare as equal versions, and the caller prefers the release.
                if (dashIndex >= 0)
                {
                    versionPart = versionPart.Substring(0, dashIndex);
                }
                // Version.TryParse needs two to four numeric parts, so "1.2.3-beta" parses as
                // 1.2.3 while a bare "1" gives null.
                if (Version.TryParse(versionPart, out var version))
                {
                    return version;
                }
            }
            return null;
        }
    }
}

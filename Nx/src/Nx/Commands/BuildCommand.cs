/*
 * Registers the build subcommand, whose handler may clean first and then picks one of four build
 * paths from the flags: a net10.0-only solution filter, the whole solution, one project with its
 * dependencies, or every configured project. Each path runs dotnet build through Shell.Dotnet with
 * the root directory as the working directory, and throws when a build fails. --rebuild does two
 * things: it triggers the clean step, and it forces --no-incremental on whichever build path runs.
 * A missing solution file or an unknown project ID prints a message and returns without throwing.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Diagnostics.CodeAnalysis;
using Spectre.Console;
using Nx.Engine;

namespace Nx.Commands;

/// <summary>
/// 构建命令 - 构建项目和解决方案
/// </summary>
public static class BuildCommand
{
    /// <summary>
    /// Only builds the Command object; context is captured by the handler closure and is read when
    /// the command runs, not when it is created.
    /// </summary>
    public static Command Create(NxContext context)
    {
        var command = new Command("build", "构建项目");

        var projectOption = new Option<string>("--project", "指定要构建的项目 ID（及其依赖）");
        // The configuration defaults to Debug when -c is omitted, and the value is passed to
        // dotnet -c as given.
        var configOption = new Option<string>(["-c", "--configuration"], () => "Debug", "构建配置: Debug, Release");
        var rebuildOption = new Option<bool>("--rebuild", "清理后重新构建（等同于 --no-incremental + 清理 bin/obj）");
        var noRestoreOption = new Option<bool>("--no-restore", "跳过 NuGet 还原");
        var noIncrementalOption = new Option<bool>("--no-incremental", "禁用增量构建");
        var solutionOption = new Option<bool>("--solution", "构建整个解决方案（而不是单个项目）");
        var netOnlyOption = new Option<bool>("--net", "仅构建 net10.0 TFM（跳过 ios/android/maccatalyst 等移动 TFM 及其慢/易崩的 ILLink）—— 日常快速编译检查用；发布移动端时才需全 TFM");

        command.AddOption(projectOption);
        command.AddOption(configOption);
        command.AddOption(rebuildOption);
        command.AddOption(noRestoreOption);
        command.AddOption(noIncrementalOption);
        command.AddOption(solutionOption);
        command.AddOption(netOnlyOption);

        // The handler's parameters bind by position to the option list after the lambda, so that
        // list must keep the same order as the lambda's parameters.
        command.SetHandler(async (projectId, configuration, rebuild, noRestore, noIncremental, useSolution, netOnly) =>
        {
            // The handler does no asynchronous work; awaiting a completed task only satisfies the
            // async lambda, and every clean and build step below runs synchronously.
            await Task.CompletedTask;

            AnsiConsole.Write(new Rule($"[yellow]{context.Config.Name.EscapeMarkup()} 构建流程[/]"));

            // 清理构建产物（使用 dotnet clean）
            if (rebuild)
            {
                // Cleaning picks its target in this order: --solution first, then --project, and
                // with neither it deletes bin/obj of every configured project. With --net but
                // neither --solution nor --project, the build uses the solution filter while
                // cleaning still works per project.
                AnsiConsole.MarkupLine("[yellow]🧹 清理构建产物...[/]");
                if (useSolution)
                {
                    CleanSolution(context, configuration);
                }
                else if (!string.IsNullOrEmpty(projectId))
                {
                    // An unknown project ID skips cleaning silently here; BuildProject reports it
                    // later and lists the valid IDs.
                    var project = context.Config.Projects.FirstOrDefault(p => p.Id == projectId);
                    if (project != null)
                    {
                        CleanProject(context, project.Path);
                        // 清理依赖项目
                        var dependencies = ProjectGraph.GetBuildOrder(context.Config.Projects, projectId);
                        // GetBuildOrder lists the project itself last, after its dependencies, so
                        // it is filtered out to avoid cleaning it twice.
                        foreach (var dep in dependencies.Where(d => d.Id != projectId)) // 跳过自身
                        {
                            CleanProject(context, dep.Path);
                        }
                    }
                }
                else
                {
                    foreach (var project in context.Config.Projects)
                    {
                        CleanProject(context, project.Path);
                    }
                }
            }

            // Started after cleaning, so the total shown at the end covers only the build phase.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // --net：仅构建 net10.0（整解决方案或单个项目）
            var frameworkFilter = netOnly ? "net10.0" : null;

            // Branch order matters. --net without --project takes the solution-filter path whether
            // or not --solution is set. --net with --project builds that project's chain with -f
            // net10.0. Otherwise the order is --solution, then a single project, then all
            // projects. Every path receives noIncremental || rebuild, so --rebuild alone also
            // disables incremental builds.
            if (netOnly && string.IsNullOrEmpty(projectId))
            {
                BuildSolutionNetOnly(context, configuration, noRestore, noIncremental || rebuild);
            }
            else if (useSolution)
            {
                BuildSolution(context, configuration, noRestore, noIncremental || rebuild);
            }
            else if (!string.IsNullOrEmpty(projectId))
            {
                BuildProject(context, projectId, configuration, noRestore, noIncremental || rebuild, frameworkFilter);
            }
            else
            {
                BuildAllProjects(context, configuration, noRestore, noIncremental || rebuild);
            }

            // Reached only if no build branch threw; the total elapsed time is rounded to whole
            // seconds.
            AnsiConsole.Write(new Rule($"[green]构建完成 (总耗时 {sw.Elapsed.TotalSeconds:F0}s)[/]"));

        }, projectOption, configOption, rebuildOption, noRestoreOption, noIncrementalOption, solutionOption, netOnlyOption);

        return command;
    }

    #region 构建逻辑

    [ExcludeFromCodeCoverage(Justification = "Runs `dotnet build` on the solution — real process IO.")]
    private static void BuildSolution(NxContext context, string configuration, bool noRestore, bool noIncremental)
    {
        // The solution file name is fixed and resolved against the root directory; a missing file
        // prints an error and returns without throwing, unlike a failed build.
        var solutionPath = Path.Combine(context.RootDirectory, "NextUI.sln");

        if (!File.Exists(solutionPath))
        {
            AnsiConsole.MarkupLine($"[red]错误: 解决方案文件不存在 - {solutionPath}[/]");
            return;
        }

        AnsiConsole.MarkupLine($"[blue]🔨 正在构建解决方案 ({configuration})...[/]");

        // With -c Release and --no-restore this becomes: build <root>/NextUI.sln -c Release
        // --no-restore.
        var args = new List<string> { "build", solutionPath, "-c", configuration };
        if (noRestore) args.Add("--no-restore");
        if (noIncremental) args.Add("--no-incremental");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var success = Shell.Dotnet(args.ToArray(), context.RootDirectory);

        if (success)
        {
            AnsiConsole.MarkupLine($"[green]✅ 解决方案构建成功 (耗时 {sw.Elapsed.TotalSeconds:F0}s)[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]❌ 解决方案构建失败[/]");
            // Throwing instead of returning lets the failure leave the command handler, so it is
            // not reported as a completed build.
            throw new Exception("Build failed");
        }
    }

    /// <summary>--net 构建整解决方案时：克隆并过滤到仅含 net10.0 的项目（解决方案过滤器），避免构建移动 TFM。</summary>
    [ExcludeFromCodeCoverage(Justification = "Generates a solution filter and runs `dotnet build` — real process IO.")]
    private static void BuildSolutionNetOnly(NxContext context, string configuration, bool noRestore, bool noIncremental)
    {
        var solutionPath = Path.Combine(context.RootDirectory, "NextUI.sln");
        if (!File.Exists(solutionPath))
        {
            AnsiConsole.MarkupLine($"[red]错误: 解决方案文件不存在 - {solutionPath}[/]");
            return;
        }

        // 解析 .sln 中的项目引用（含外层项目与解决方案文件夹中的项目）
        var slnText = File.ReadAllText(solutionPath);
        var projPaths = new List<string>();
        // The pattern captures any double-quoted path ending in .csproj, which includes entries
        // nested in solution folders. Backslashes become '/' so the path combines correctly and is
        // written in that form into the filter.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(slnText, @"""([^""]+\.csproj)"""))
        {
            var rel = m.Groups[1].Value.Replace('\\', '/');
            var full = Path.Combine(context.RootDirectory, rel);
            // A listed project whose file is absent, or that declares neither TargetFramework nor
            // TargetFrameworks, is dropped rather than failing the build.
            if (!File.Exists(full)) continue;
            var content = File.ReadAllText(full);
            // Only the first matching element is read; the optional "s" and the trailing "</"
            // accept either tag name.
            var tfm = System.Text.RegularExpressions.Regex.Match(content, "<TargetFrameworks?>([^<]+)</");
            if (!tfm.Success) continue;
            // Each entry is trimmed and compared exactly. For example, "net10.0; net10.0-ios"
            // qualifies through its first entry, while a project targeting only "net10.0-android"
            // does not.
            if (tfm.Groups[1].Value.Split(';').Any(t => t.Trim() == "net10.0"))
                projPaths.Add(rel);
        }

        // Falling back to the full solution keeps --net working when no project targets net10.0,
        // at the cost of building every TFM.
        if (projPaths.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]⚠️ 未找到含 net10.0 的项目，回退到整解决方案构建[/]");
            BuildSolution(context, configuration, noRestore, noIncremental);
            return;
        }

        // 写解决方案过滤器（仅保留 net10.0 项目）
        var tmpDir = Path.Combine(context.RootDirectory, ".tmp");
        // CreateDirectory does nothing if .tmp already exists, and the filter file is overwritten
        // on every run.
        Directory.CreateDirectory(tmpDir);
        var filterPath = Path.Combine(tmpDir, "nx-dev-net.slnf");
        // The solution path is relative to the .tmp folder that holds the filter, hence "../".
        // Each project path goes through JsonSerializer so quotes and backslashes are escaped;
        // A/A.csproj and B/B.csproj become two quoted entries joined by ",\n".
        var filterJson = "{\n  \"solution\": {\n    \"path\": \"../NextUI.sln\",\n    \"projects\": [\n"
            + string.Join(",\n", projPaths.Select(p => "      " + System.Text.Json.JsonSerializer.Serialize(p))) + "\n    ]\n  }\n}\n";
        File.WriteAllText(filterPath, filterJson);

        AnsiConsole.MarkupLine($"[blue]🔨 仅 net10.0 构建 {projPaths.Count} 个工程（跳过移动 TFM，日常快速编译）...[/]");

        // -f net10.0 limits every project in the filter to that single TFM, and -graphBuild:true
        // has MSBuild build from the project reference graph.
        var args = new List<string> { "build", filterPath, "-c", configuration, "-f", "net10.0", "-graphBuild:true" };
        if (noRestore) args.Add("--no-restore");
        if (noIncremental) args.Add("--no-incremental");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // 移动下沉后依赖图被拉平，Multiplat 静态资源可能在消费方构建时尚未完成而被拷到过期 wwwroot；
        // 增量重试即可用上已完成的产物。最多尝试 3 次以覆盖级联静态资源构建延迟。
        var success = false;
        // The loop stops at the first success; if all three attempts fail, success stays false and
        // the method throws below. The elapsed time covers all attempts.
        for (int attempt = 1; attempt <= 3 && !success; attempt++)
        {
            if (attempt > 1)
                AnsiConsole.MarkupLine($"[yellow]↻ 增量重试 net10.0 构建（第 {attempt}/3 次，规避 Blazor 静态资源并发竞争）...[/]");
            success = Shell.Dotnet(args.ToArray(), context.RootDirectory);
        }

        if (success)
        {
            AnsiConsole.MarkupLine($"[green]✅ net10.0 构建成功 (耗时 {sw.Elapsed.TotalSeconds:F0}s)[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]❌ net10.0 构建失败[/]");
            throw new Exception("Build failed");
        }
    }

    [ExcludeFromCodeCoverage(Justification = "Runs `dotnet build` per project in dependency order — real process IO.")]
    private static void BuildProject(NxContext context, string projectId, string configuration, bool noRestore, bool noIncremental, string? framework = null)
    {
        // IDs match by exact, case-sensitive string equality; an unknown ID lists the available
        // projects and returns without throwing.
        var project = context.Config.Projects.FirstOrDefault(p => p.Id == projectId);
        if (project == null)
        {
            AnsiConsole.MarkupLine($"[red]错误: 未找到项目 '{projectId}'[/]");
            ListAvailableProjects(context);
            return;
        }

        // 获取构建顺序（拓扑排序）
        var buildOrder = ProjectGraph.GetBuildOrder(context.Config.Projects, projectId);

        // A count of 1 means the project has no dependencies, so no summary line is printed.
        if (buildOrder.Count > 1)
        {
            AnsiConsole.MarkupLine($"[blue]📦 将构建 [bold]{projectId}[/] 及其依赖 (共 {buildOrder.Count} 个项目)[/]");
        }

        // Projects build one at a time in the returned order, each inside its own status display.
        // A missing project file or a failed build throws out of the loop, so later projects in
        // the chain are not attempted.
        foreach (var proj in buildOrder)
        {
            AnsiConsole.Status().Start($"正在构建 {proj.Id}...", ctx =>
            {
                // Project paths in the config are relative to the root directory.
                var projectPath = Path.Combine(context.RootDirectory, proj.Path);

                if (!File.Exists(projectPath))
                {
                    AnsiConsole.MarkupLine($"[red]错误: 项目文件不存在 - {projectPath}[/]");
                    throw new Exception($"Project file not found: {projectPath}");
                }

                var args = new List<string> { "build", projectPath, "-c", configuration };
                if (!string.IsNullOrEmpty(framework)) { args.Add("-f"); args.Add(framework); }
                if (noRestore) args.Add("--no-restore");
                if (noIncremental) args.Add("--no-incremental");

                var sw = System.Diagnostics.Stopwatch.StartNew();
                var success = Shell.Dotnet(args.ToArray(), context.RootDirectory);

                if (success)
                {
                    // Per-project times show one decimal place, while the solution-level timings
                    // round to whole seconds.
                    AnsiConsole.MarkupLine($"[green]✅ {proj.Id} 构建成功 (耗时 {sw.Elapsed.TotalSeconds:F1}s)[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]❌ {proj.Id} 构建失败[/]");
                    throw new Exception($"Build failed for {proj.Id}");
                }
            });
        }
    }

    [ExcludeFromCodeCoverage(Justification = "Runs `dotnet build` across all projects — real process IO.")]
    private static void BuildAllProjects(NxContext context, string configuration, bool noRestore, bool noIncremental)
    {
        AnsiConsole.MarkupLine($"[blue]📦 将构建所有项目 ({configuration})...[/]");

        var buildOrder = ProjectGraph.GetBuildOrder(context.Config.Projects);

        foreach (var proj in buildOrder)
        {
            AnsiConsole.Status().Start($"正在构建 {proj.Id}...", ctx =>
            {
                var projectPath = Path.Combine(context.RootDirectory, proj.Path);

                // Unlike BuildProject, a missing project file here is only a warning and the
                // remaining projects still build; a failed build still throws and stops the loop.
                if (!File.Exists(projectPath))
                {
                    AnsiConsole.MarkupLine($"[yellow]⚠️  跳过: 项目文件不存在 - {projectPath}[/]");
                    return;
                }

                var args = new List<string> { "build", projectPath, "-c", configuration };
                if (noRestore) args.Add("--no-restore");
                if (noIncremental) args.Add("--no-incremental");

                var sw = System.Diagnostics.Stopwatch.StartNew();
                var success = Shell.Dotnet(args.ToArray(), context.RootDirectory);

                if (success)
                {
                    AnsiConsole.MarkupLine($"[green]✅ {proj.Id} 构建成功 (耗时 {sw.Elapsed.TotalSeconds:F1}s)[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]❌ {proj.Id} 构建失败[/]");
                    throw new Exception($"Build failed for {proj.Id}");
                }
            });
        }
    }

    #endregion

    #region 清理逻辑

    [ExcludeFromCodeCoverage(Justification = "Runs `dotnet clean` on the solution — real process IO.")]
    private static void CleanSolution(NxContext context, string configuration)
    {
        var solutionPath = Path.Combine(context.RootDirectory, "NextUI.sln");
        // Does nothing when the solution file is missing, and the result of dotnet clean is not
        // checked, so a failed clean never stops the rebuild.
        if (File.Exists(solutionPath))
        {
            Shell.Dotnet(new[] { "clean", solutionPath, "-c", configuration }, context.RootDirectory, silent: true);
        }
    }

    [ExcludeFromCodeCoverage(Justification = "Deletes bin/obj directories from disk — filesystem IO.")]
    private static void CleanProject(NxContext context, string projectPath)
    {
        // projectPath is relative to the root; if the project file is missing, nothing is deleted.
        var fullPath = Path.Combine(context.RootDirectory, projectPath);
        if (!File.Exists(fullPath)) return;

        var projectDir = Path.GetDirectoryName(fullPath)!;
        var binDir = Path.Combine(projectDir, "bin");
        var objDir = Path.Combine(projectDir, "obj");

        // Delete errors are reported as warnings and swallowed, so a partial clean does not stop
        // the build. Because both deletes share one try block, a failure on bin skips obj.
        try
        {
            if (Directory.Exists(binDir)) Directory.Delete(binDir, true);
            if (Directory.Exists(objDir)) Directory.Delete(objDir, true);
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[yellow]⚠️  清理 {Path.GetFileName(projectPath)} 时出错: {ex.Message.EscapeMarkup()}[/]");
        }
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// Used when a requested project ID is not found; prints each configured ID with its relative
    /// path, or a notice when none are configured.
    /// </summary>
    private static void ListAvailableProjects(NxContext context)
    {
        if (context.Config.Projects.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]当前项目没有配置任何项目。[/]");
            return;
        }

        AnsiConsole.MarkupLine("[blue]可用的项目:[/]");
        foreach (var project in context.Config.Projects)
        {
            AnsiConsole.MarkupLine($"  [green]{project.Id}[/] → {project.Path}");
        }
    }

    #endregion
}

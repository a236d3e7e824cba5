/*
 * Defines the `test` command. When not on Windows and tests/run-all.sh exists, it delegates to
 * that bash orchestrator. Otherwise it runs `dotnet test` once per project the context lists. Both
 * paths signal failure by throwing rather than returning an exit code.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using System.Threading.Tasks;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

public static class TestCommand
{
    public static Command Create(NxContext context)
    {
        var command = new Command("test", "运行单元测试（默认排除 E2E，--all 全量）");

        var allOption = new Option<bool>("--all", "运行全部测试（包含 E2E）");
        var filterOption = new Option<string>("--filter", "按名称过滤测试");

        command.AddOption(allOption);
        command.AddOption(filterOption);

        // The two options bind to the handler parameters by position, so `all` receives `--all`
        // and `filter` receives `--filter`.
        command.SetHandler(async (all, filter) =>
        {
            await RunTestAsync(context, all, filter);
        }, allOption, filterOption);

        return command;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Runs the parallel orchestrator / `dotnet test` — real process IO.")]
    private static async Task RunTestAsync(NxContext context, bool all, string filter)
    {
        // ==========================================
        // 任务优先: Test (并行编排)
        // ==========================================
        var mode = all ? "全量" : "快速";
        AnsiConsole.Write(new Rule($"[yellow]{context.Config.Name.EscapeMarkup()} 测试流程 ({mode})[/]"));

        var orchestrator = Path.Combine(context.RootDirectory, "tests", "run-all.sh");
        // On Windows the orchestrator is never used, even if the script exists, so the serial
        // fallback below always runs there.
        if (!OperatingSystem.IsWindows() && File.Exists(orchestrator))
        {
            AnsiConsole.MarkupLine("[grey]并行测试编排 (tests/run-all.sh);DataServer/E2E 需外部资源,请单独运行[/]");
            // The script receives "full" or "fast" as its first argument and the filter, when
            // given, as a second positional argument.
            var orchArgs = new List<string> { orchestrator, all ? "full" : "fast" };
            if (!string.IsNullOrEmpty(filter)) orchArgs.Add(filter);
            var orch = Shell.Run("bash", orchArgs.ToArray(), context.RootDirectory, printCommand: true);
            AnsiConsole.Write(new Rule().RuleStyle("grey"));
            // The closing rule is drawn before throwing, so output stays framed even on failure.
            if (orch.ExitCode != 0) throw new Exception("Tests failed");
            return;
        }

        // The exclusion list is only printed in fast mode; with `--all` it is not shown.
        if (!all && context.TestsExclude.Count > 0)
        {
            AnsiConsole.MarkupLine($"[grey]排除: {string.Join(", ", context.TestsExclude)}[/]");
        }

        await AnsiConsole.Status().StartAsync("正在运行单元测试 (串行回退)...", async ctx =>
        {
            var testsDir = context.TestsDirectory;
            // A missing tests directory or an empty project list only warns and returns normally,
            // so neither fails the command.
            if (!Directory.Exists(testsDir))
            {
                AnsiConsole.MarkupLine($"[yellow]⚠️ 测试目录不存在: {context.GetRelativePath(testsDir)}[/]");
                return;
            }

            var testProjects = context.GetTestProjects(all);
            if (testProjects.Count == 0)
            {
                AnsiConsole.MarkupLine($"[yellow]⚠️ 未找到测试项目 (模式: {context.TestsPattern})[/]");
                return;
            }

            AnsiConsole.MarkupLine($"[grey]找到 {testProjects.Count} 个测试项目[/]");

            // A failing project does not stop the loop. Every project runs, and failure is raised
            // once after all have finished.
            bool allPassed = true;
            foreach (var testProject in testProjects)
            {
                var args = new List<string> { "test", testProject, "-c", "Debug" };
                if (!string.IsNullOrEmpty(filter))
                {
                    args.AddRange(new[] { "--filter", filter });
                }

                if (!Shell.Dotnet(args.ToArray(), context.RootDirectory))
                {
                    allPassed = false;
                }
            }

            if (allPassed)
            {
                AnsiConsole.MarkupLine("[green]✅ 所有测试通过！[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[red]❌ 部分测试失败，请检查上方详细输出。[/]");
                // Throwing inside the status callback propagates out of StartAsync, so the closing
                // rule below is skipped on failure.
                throw new Exception("Tests failed");
            }
        });

        AnsiConsole.Write(new Rule().RuleStyle("grey"));
    }
}

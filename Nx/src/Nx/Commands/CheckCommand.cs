/*
 * Registers the check subcommand, which creates a CheckEngine over the context and then lists its
 * checkers, runs one checker by ID, or runs all of them. Results are grouped by severity and
 * printed as errors, then warnings, then passed items, followed by a count summary and a closing
 * verdict. The handler only reports: results are not turned into an exception or exit code here.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Diagnostics.CodeAnalysis;
using Spectre.Console;
using Nx.Engine;
using Nx.Checking;

namespace Nx.Commands;

/// <summary>
/// 检查命令 - 发布前验证项目配置
/// </summary>
public static class CheckCommand
{
    public static Command Create(NxContext context)
    {
        var command = new Command("check", "检查项目配置是否正确");

        var verboseOption = new Option<bool>("--verbose", "显示详细检查结果");
        var listOption = new Option<bool>("--list", "列出所有可用的检查器");
        var checkerOption = new Option<string?>("--checker", "运行指定的检查器");

        command.AddOption(verboseOption);
        command.AddOption(listOption);
        command.AddOption(checkerOption);

        // The three option values bind by position, in the order they are listed after the lambda.
        command.SetHandler(async (verbose, list, checkerId) =>
        {
            await RunCheckAsync(context, verbose, list, checkerId);
        }, verboseOption, listOption, checkerOption);

        return command;
    }

    [ExcludeFromCodeCoverage(Justification = "Drives the check engine over project config and renders results to the console — real filesystem/console IO (check engine/checkers tested separately).")]
    private static async Task RunCheckAsync(NxContext context, bool verbose, bool list, string? checkerId)
    {
        // A new engine is created for each invocation, so no checker state carries over between
        // runs.
        var engine = new CheckEngine(context);

        // --list returns before the header is printed, so --verbose and --checker are ignored when
        // it is set.
        if (list)
        {
            ListCheckers(engine);
            return;
        }

        AnsiConsole.Write(new Rule($"[yellow]{context.Config.Name.EscapeMarkup()} 配置检查[/]").LeftJustified());
        AnsiConsole.MarkupLine($"[grey]项目类型: {context.GetProjectTypeDisplayName()}[/]\n");

        List<CheckResult> results;

        if (!string.IsNullOrEmpty(checkerId))
        {
            // An empty result list is taken to mean the ID matched no checker, so a checker that
            // exists but returns no results is reported the same way.
            results = await engine.RunCheckerAsync(checkerId, verbose);
            if (results.Count == 0)
            {
                AnsiConsole.MarkupLine($"[yellow]未找到检查器: {checkerId.EscapeMarkup()}[/]");
                AnsiConsole.MarkupLine("[grey]使用 --list 查看所有可用检查器[/]");
                return;
            }
        }
        else
        {
            results = await engine.RunAllChecksAsync(verbose);
        }

        DisplayResults(results, verbose);
    }

    [ExcludeFromCodeCoverage(Justification = "Renders the checker catalog as a console table.")]
    private static void ListCheckers(CheckEngine engine)
    {
        var checkers = engine.ListCheckers().ToList();

        var table = new Table();
        table.AddColumn("ID");
        table.AddColumn("名称");
        table.AddColumn("描述");
        table.AddColumn("状态");

        // appliesToProject only changes the status column; checkers that do not apply are still
        // listed.
        foreach (var (id, name, description, appliesToProject) in checkers)
        {
            var status = appliesToProject ? "[green]适用[/]" : "[grey]不适用[/]";
            table.AddRow($"[cyan]{id}[/]", name, description, status);
        }

        AnsiConsole.Write(table);
    }

    [ExcludeFromCodeCoverage(Justification = "Renders check results to the console.")]
    private static void DisplayResults(List<CheckResult> results, bool verbose)
    {
        // A result whose Severity is none of these three values falls into no group and is neither
        // printed nor counted.
        var errors = results.Where(r => r.Severity == CheckSeverity.Error).ToList();
        var warnings = results.Where(r => r.Severity == CheckSeverity.Warning).ToList();
        var infos = results.Where(r => r.Severity == CheckSeverity.Info).ToList();

        // 显示错误
        if (errors.Any())
        {
            AnsiConsole.MarkupLine("\n[red bold]错误:[/]");
            foreach (var error in errors)
            {
                DisplayResult(error, "red", "X");
            }
        }

        // 显示警告
        if (warnings.Any())
        {
            AnsiConsole.MarkupLine("\n[yellow bold]警告:[/]");
            foreach (var warning in warnings)
            {
                DisplayResult(warning, "yellow", "!");
            }
        }

        // 显示成功信息（仅在 verbose 模式或所有检查都是成功的情况下）
        if (verbose || (!errors.Any() && !warnings.Any()))
        {
            // Passed items appear only with --verbose or when there are no errors or warnings. For
            // example, 2 errors and 5 infos without --verbose hide the infos, but the summary
            // still counts "5 个通过".
            if (infos.Any())
            {
                AnsiConsole.MarkupLine("\n[green bold]通过:[/]");
                foreach (var info in infos)
                {
                    AnsiConsole.MarkupLine($"  [green]✓[/] {info.Message.EscapeMarkup()}");
                }
            }
        }

        // 汇总
        AnsiConsole.WriteLine();
        AnsiConsole.Write(new Rule().RuleStyle("grey"));

        // Zero counts are left out; with no results at all the summary is empty and the verdict
        // below falls through to the all-passed message.
        var summary = new List<string>();
        if (errors.Any()) summary.Add($"[red]{errors.Count} 个错误[/]");
        if (warnings.Any()) summary.Add($"[yellow]{warnings.Count} 个警告[/]");
        if (infos.Any()) summary.Add($"[green]{infos.Count} 个通过[/]");

        AnsiConsole.MarkupLine($"检查结果: {string.Join(", ", summary)}");

        // The verdict follows the most severe level present: any error outranks warnings.
        if (errors.Any())
        {
            AnsiConsole.MarkupLine("\n[red]请修复错误后重新检查。[/]");
        }
        else if (warnings.Any())
        {
            AnsiConsole.MarkupLine("\n[yellow]建议检查并处理警告项。[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("\n[green]所有检查通过！[/]");
        }
    }

    [ExcludeFromCodeCoverage(Justification = "Renders a single check result to the console.")]
    private static void DisplayResult(CheckResult result, string color, string icon)
    {
        // Message, details, suggestion and file path are escaped because any '[' or ']' in them
        // would otherwise be parsed as Spectre markup.
        AnsiConsole.MarkupLine($"  [{color}]{icon}[/] [{color}]{result.Message.EscapeMarkup()}[/]");

        if (!string.IsNullOrEmpty(result.Details))
        {
            // Multi-line details are split so that each line gets its own indentation and grey
            // style.
            var lines = result.Details.Split('\n');
            foreach (var line in lines)
            {
                AnsiConsole.MarkupLine($"    [grey]{line.EscapeMarkup()}[/]");
            }
        }

        if (!string.IsNullOrEmpty(result.FixSuggestion))
        {
            AnsiConsole.MarkupLine($"    [blue]建议: {result.FixSuggestion.EscapeMarkup()}[/]");
        }

        if (!string.IsNullOrEmpty(result.FilePath))
        {
            AnsiConsole.MarkupLine($"    [grey]文件: {result.FilePath.EscapeMarkup()}[/]");
        }
    }
}

/*
 * Builds the lint command and, when it runs, drives a LintEngine over the project and prints the
 * results to the console. The handler either prints the rule catalog and stops, or builds a
 * LintContext from the options and runs the engine. It then prints the issues grouped by file.
 * With --fix it applies the fixable ones; otherwise it only says how many could be fixed. All
 * output uses Spectre.Console markup, so text from the project is escaped before printing. Any
 * severity other than Error or Warning renders as grey info.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Linq;
using System.Threading.Tasks;
using Nx.Engine;
using Nx.Linting;
using Spectre.Console;

namespace Nx.Commands
{
    public static class LintCommand
    {
        public static Command Create(NxContext context)
        {
            var command = new Command("lint", "检查代码是否符合 NextUI 最佳实践");

            var fixOption = new Option<bool>("--fix", "自动修复可修复的问题");
            var listRulesOption = new Option<bool>("--list-rules", "列出所有可用规则");
            // AllowMultipleArgumentsPerToken lets one flag take several rule ids, as in "--rule a
            // b", as well as repeating the flag.
            var ruleOption = new Option<string[]>("--rule", "仅运行指定的规则") { AllowMultipleArgumentsPerToken = true };
            var disableOption = new Option<string[]>("--disable", "禁用指定的规则") { AllowMultipleArgumentsPerToken = true };
            // The default factory makes the path optional; when omitted, null reaches
            // LintContext.TargetPath unchanged.
            var pathArgument = new Argument<string?>("path", () => null, "要检查的文件或目录路径");

            command.AddOption(fixOption);
            command.AddOption(listRulesOption);
            command.AddOption(ruleOption);
            command.AddOption(disableOption);
            command.AddArgument(pathArgument);

            // The symbols after the lambda bind to its parameters by position, so their order must
            // match fix, listRules, rules, disabled, path.
            command.SetHandler(async (fix, listRules, rules, disabled, path) =>
            {
                await RunLintAsync(context, fix, listRules, rules, disabled, path);
            }, fixOption, listRulesOption, ruleOption, disableOption, pathArgument);

            return command;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Drives the lint engine over project files and renders results to the console — real filesystem/console IO (lint engine/rules tested separately).")]
        private static async Task RunLintAsync(NxContext context, bool fix, bool listRules, string[] rules, string[] disabled, string path)
        {
            var engine = new LintEngine(context);

            // 列出规则
            if (listRules)
            {
                // --list-rules short-circuits, so every other option is ignored and no files are
                // checked.
                ListRules(engine);
                return;
            }

            // The project name is escaped because a '[' in it would otherwise be parsed as Spectre
            // markup.
            AnsiConsole.Write(new Rule($"[yellow]{context.Config.Name.EscapeMarkup()} 代码检查[/]").LeftJustified());
            AnsiConsole.MarkupLine($"[grey]项目类型: {context.GetProjectTypeDisplayName()}[/]\n");

            // 构建上下文
            var lintContext = new LintContext
            {
                NxContext = context,
                Fix = fix,
                Verbose = false,
                TargetPath = path,
                EnabledRules = new HashSet<string>(rules ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase),
                DisabledRules = new HashSet<string>(disabled ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase)
            };

            // 运行检查
            var issues = await engine.RunAsync(lintContext);

            // The issues come from a context whose enabled and disabled sets compare rule ids
            // ignoring case, and a missing --rule or --disable becomes an empty set. When there
            // are none, only a success line and the closing rule are printed.
            if (issues.Count == 0)
            {
                AnsiConsole.MarkupLine("[green]没有发现问题！[/]");
                AnsiConsole.Write(new Rule().RuleStyle("grey"));
                return;
            }

            // 显示结果
            DisplayIssues(issues, context);

            // 应用修复
            if (fix)
            {
                // This count is what the engine reported as fixable; the "fixed" figure below is
                // whatever ApplyFixesAsync returns, so the two lines can show different numbers.
                var fixableCount = issues.Count(i => i.CanAutoFix);
                if (fixableCount > 0)
                {
                    AnsiConsole.MarkupLine($"\n[blue]正在修复 {fixableCount} 个可自动修复的问题...[/]");
                    var fixedCount = await engine.ApplyFixesAsync(issues, lintContext);
                    AnsiConsole.MarkupLine($"[green]已修复 {fixedCount} 个问题。[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine("\n[yellow]没有可自动修复的问题。[/]");
                }
            }
            else
            {
                // Without --fix nothing is changed on disk; the count only feeds a hint to rerun
                // with --fix.
                var fixableCount = issues.Count(i => i.CanAutoFix);
                if (fixableCount > 0)
                {
                    AnsiConsole.MarkupLine($"\n[grey]提示: 有 {fixableCount} 个问题可自动修复，使用 --fix 选项。[/]");
                }
            }

            AnsiConsole.Write(new Rule().RuleStyle("grey"));
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Renders the lint rule catalog as a console table.")]
        private static void ListRules(LintEngine engine)
        {
            // The catalog is copied into a list once before the table is built.
            var rules = engine.ListRules().ToList();
            
            var table = new Table();
            table.AddColumn("ID");
            table.AddColumn("名称");
            table.AddColumn("描述");
            table.AddColumn("级别");
            table.AddColumn("AI");
            table.AddColumn("自动修复");

            // Each entry is deconstructed into six values, and the table columns are filled in
            // that same order.
            foreach (var (id, name, desc, severity, requiresAi, canAutoFix) in rules)
            {
                // Any severity other than Error or Warning is labelled Info.
                var severityText = severity switch
                {
                    LintSeverity.Error => "[red]Error[/]",
                    LintSeverity.Warning => "[yellow]Warning[/]",
                    _ => "[grey]Info[/]"
                };

                table.AddRow(
                    $"[cyan]{id}[/]",
                    name,
                    desc,
                    severityText,
                    requiresAi ? "[yellow]是[/]" : "[grey]否[/]",
                    canAutoFix ? "[green]是[/]" : "[grey]否[/]");
            }

            AnsiConsole.Write(table);
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Renders lint issues to the console.")]
        private static void DisplayIssues(List<LintIssue> issues, NxContext context)
        {
            // 按文件分组显示
            var groupedByFile = issues.GroupBy(i => i.FilePath).OrderBy(g => g.Key);

            // Files are printed in key order, each under its path relative to the project.
            foreach (var fileGroup in groupedByFile)
            {
                var relativePath = context.GetRelativePath(fileGroup.Key);
                AnsiConsole.MarkupLine($"\n[white bold]{relativePath.EscapeMarkup()}[/]");

                // Issues are sorted by line within a file; issues without a line number sort
                // before numbered ones.
                foreach (var issue in fileGroup.OrderBy(i => i.Line))
                {
                    var severityIcon = issue.Severity switch
                    {
                        LintSeverity.Error => "[red]✗[/]",
                        LintSeverity.Warning => "[yellow]![/]",
                        _ => "[grey]i[/]"
                    };

                    var location = issue.Line.HasValue ? $":{issue.Line}" : "";
                    if (issue.Column.HasValue) location += $":{issue.Column}";

                    // The message and path are escaped, but the rule id and the color name from
                    // GetSeverityColor are inserted as they are.
                    AnsiConsole.MarkupLine($"  {severityIcon} [{GetSeverityColor(issue.Severity)}]{issue.RuleId}[/] {issue.Message.EscapeMarkup()} [grey]{relativePath.EscapeMarkup()}{location}[/]");
                    
                    if (!string.IsNullOrEmpty(issue.CodeSnippet))
                    {
                        // Snippets are source text that may contain '[' or ']'. They are escaped
                        // so Spectre does not read them as markup, as are messages and paths.
                        AnsiConsole.MarkupLine($"    [grey]{Markup.Escape(issue.CodeSnippet)}[/]");
                    }

                    // At most one hint is shown: the auto-fix label wins over the AI label when an
                    // issue has both flags.
                    if (issue.CanAutoFix)
                    {
                        AnsiConsole.MarkupLine("    [blue](可自动修复)[/]");
                    }
                    else if (issue.RequiresAi)
                    {
                        AnsiConsole.MarkupLine("    [magenta](需要 AI 辅助)[/]");
                    }
                }
            }

            // 统计
            var errorCount = issues.Count(i => i.Severity == LintSeverity.Error);
            // The caller never passes an empty list, so at least one of these counts is above
            // zero.
            var warningCount = issues.Count(i => i.Severity == LintSeverity.Warning);
            var infoCount = issues.Count(i => i.Severity == LintSeverity.Info);

            AnsiConsole.WriteLine();
            var parts = new List<string>();
            // Zero counts are left out of the summary: 2 errors, no warnings and 1 info give two
            // parts joined by ", ".
            if (errorCount > 0) parts.Add($"[red]{errorCount} 个错误[/]");
            if (warningCount > 0) parts.Add($"[yellow]{warningCount} 个警告[/]");
            if (infoCount > 0) parts.Add($"[grey]{infoCount} 个提示[/]");
            
            AnsiConsole.MarkupLine($"共发现: {string.Join(", ", parts)}");
        }

        /// <summary>
        /// This uses the same severity-to-color mapping as the icon switch in DisplayIssues, with
        /// grey as the fallback.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Trivial severity-to-color mapping used only by console rendering.")]
        private static string GetSeverityColor(LintSeverity severity) => severity switch
        {
            LintSeverity.Error => "red",
            LintSeverity.Warning => "yellow",
            _ => "grey"
        };
    }
}

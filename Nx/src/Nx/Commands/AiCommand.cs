/*
 * Builds the "ai" command tree for the command-line parser and runs its subcommands, each of which
 * sends one source file to an AI provider and renders the reply. Create wires each subcommand's
 * arguments and options to a handler. Every handler goes through RunAiCommandAsync, which picks
 * and checks a provider before running a callback. That callback resolves the path, reads the
 * file, calls the provider behind a status display and passes the result to DisplayResponse.
 * Without a subcommand, the parent handler prints usage and the provider table.
 */
using System.CommandLine;
using System.Diagnostics.CodeAnalysis;
using Nx.AI;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

public static class AiCommand
{
    /// <summary>
    /// Create returns a new Command on each call. The single providerOption instance is attached to
    /// the parent and to every subcommand, so --provider is accepted at either level.
    /// </summary>
    public static Command Create(NxContext context)
    {
        var command = new Command("ai", "Use AI to analyze and improve code");

        var providerOption = new Option<string>("--provider", "Specify the AI provider");
        // When this flag is true, the parent handler prints only the provider table and skips the
        // usage text.
        var listProviderOption = new Option<bool>("--list-providers", "List all AI providers");

        command.AddOption(providerOption);
        command.AddOption(listProviderOption);

        // nx ai check - Check code
        var checkCommand = new Command("check", "Use AI to check code for issues");
        // The default-value factory returns null, which makes the path optional for check only.
        // The other subcommands require it, and RunCheckAsync reports a missing path itself.
        var checkPathArg = new Argument<string>("path", () => null!, "Path of the file to check");
        var checkPrompt = new Option<string>("--prompt", "Custom check prompt");

        checkCommand.AddArgument(checkPathArg);
        checkCommand.AddOption(checkPrompt);
        checkCommand.AddOption(providerOption);

        // SetHandler binds the lambda's parameters by position to the symbols listed after it. The
        // order path, prompt, provider must therefore match checkPathArg, checkPrompt,
        // providerOption.
        checkCommand.SetHandler(async (path, prompt, provider) =>
        {
            await RunCheckAsync(context, path, prompt, provider);
        }, checkPathArg, checkPrompt, providerOption);

        // nx ai explain - Explain code
        var explainCommand = new Command("explain", "Use AI to explain code");
        var explainPathArg = new Argument<string>("path", "Path of the file to explain");

        explainCommand.AddArgument(explainPathArg);
        explainCommand.AddOption(providerOption);

        explainCommand.SetHandler(async (path, provider) =>
        {
            await RunExplainAsync(context, path, provider);
        }, explainPathArg, providerOption);

        // nx ai review - Code review
        var reviewCommand = new Command("review", "AI code review");
        var reviewPathArg = new Argument<string>("path", "Path of the file to review");
        var reviewContext = new Option<string>("--context", "Provide additional context");

        reviewCommand.AddArgument(reviewPathArg);
        reviewCommand.AddOption(reviewContext);
        reviewCommand.AddOption(providerOption);

        reviewCommand.SetHandler(async (path, ctx, provider) =>
        {
            await RunReviewAsync(context, path, ctx, provider);
        }, reviewPathArg, reviewContext, providerOption);

        // nx ai fix - Fix code
        var fixCommand = new Command("fix", "Use AI to fix code issues");
        var fixPathArg = new Argument<string>("path", "Path of the file to fix");
        // Because the option is required, the parser rejects a fix call without --issue before the
        // handler runs. That is why RunFixAsync can take a non-nullable issue.
        var fixIssue = new Option<string>("--issue", "Problem description") { IsRequired = true };
        var fixApply = new Option<bool>("--apply", "Apply the fix directly (overwrite the original file)");

        fixCommand.AddArgument(fixPathArg);
        fixCommand.AddOption(fixIssue);
        fixCommand.AddOption(fixApply);
        fixCommand.AddOption(providerOption);

        fixCommand.SetHandler(async (path, issue, apply, provider) =>
        {
            await RunFixAsync(context, path, issue, apply, provider);
        }, fixPathArg, fixIssue, fixApply, providerOption);

        command.AddCommand(checkCommand);
        command.AddCommand(explainCommand);
        command.AddCommand(reviewCommand);
        command.AddCommand(fixCommand);

        // Runs only when "nx ai" is called without a subcommand, and it receives just the list
        // flag.
        command.SetHandler((listProviders) =>
        {
            RunDefault(context, listProviders);
        }, listProviderOption);

        return command;
    }

    /// <summary>
    /// The provider is resolved first, so an unknown or missing provider is reported even when no
    /// path was given.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Reads a file and dispatches it to a host AI provider, rendering the response (provider availability/response rendering covered separately).")]
    private static async Task RunCheckAsync(NxContext context, string path, string? prompt, string? provider)
    {
        await RunAiCommandAsync(context, provider, async (ai, p) =>
        {
            // This check is needed only here, because check's path argument may be null.
            if (string.IsNullOrEmpty(path))
            {
                AnsiConsole.MarkupLine("[red]Please specify the path of the file to check[/]");
                return;
            }

            // A relative path is joined to the context's root directory, not the process working
            // directory. For example, root /repo and path src/A.cs give /repo/src/A.cs, while an
            // absolute path is used unchanged.
            var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(context.RootDirectory, path);
            if (!File.Exists(fullPath))
            {
                AnsiConsole.MarkupLine($"[red]File does not exist: {path.EscapeMarkup()}[/]");
                return;
            }

            var code = await File.ReadAllTextAsync(fullPath);
            // The relative form is used only for display. Error messages echo the path exactly as
            // the user typed it.
            var relativePath = context.GetRelativePath(fullPath);

            AnsiConsole.MarkupLine($"[blue]Analyzing: {relativePath.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Using provider: {p.Name}[/]\n");

            // StartAsync shows the status text until the provider call completes, then returns its
            // AiResponse.
            var response = await AnsiConsole.Status()
                .StartAsync("AI is analyzing the code...", async ctx =>
                {
                    // Without --prompt, the fixed default instruction is sent, and the whole file
                    // text goes along as the code.
                    return await p.AnalyzeAsync(prompt ?? "Check this code for issues and improvements", code);
                });

            DisplayResponse(response);
        });
    }

    [ExcludeFromCodeCoverage(Justification = "Reads a file and dispatches it to a host AI provider, rendering the response (provider availability/response rendering covered separately).")]
    private static async Task RunExplainAsync(NxContext context, string path, string? provider)
    {
        await RunAiCommandAsync(context, provider, async (ai, p) =>
        {
            // Resolution and the existence check are the same as in check. The parser already
            // requires the path, so no null test comes first.
            var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(context.RootDirectory, path);
            if (!File.Exists(fullPath))
            {
                AnsiConsole.MarkupLine($"[red]File does not exist: {path.EscapeMarkup()}[/]");
                return;
            }

            var code = await File.ReadAllTextAsync(fullPath);
            var relativePath = context.GetRelativePath(fullPath);

            AnsiConsole.MarkupLine($"[blue]Explaining: {relativePath.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Using provider: {p.Name}[/]\n");

            var response = await AnsiConsole.Status()
                .StartAsync("AI is analyzing the code...", async ctx =>
                {
                    return await p.ExplainAsync(code);
                });

            DisplayResponse(response);
        });
    }

    [ExcludeFromCodeCoverage(Justification = "Reads a file and dispatches it to a host AI provider, rendering the response (provider availability/response rendering covered separately).")]
    private static async Task RunReviewAsync(NxContext context, string path, string? reviewContext, string? provider)
    {
        await RunAiCommandAsync(context, provider, async (ai, p) =>
        {
            var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(context.RootDirectory, path);
            if (!File.Exists(fullPath))
            {
                AnsiConsole.MarkupLine($"[red]File does not exist: {path.EscapeMarkup()}[/]");
                return;
            }

            var code = await File.ReadAllTextAsync(fullPath);
            var relativePath = context.GetRelativePath(fullPath);

            AnsiConsole.MarkupLine($"[blue]Reviewing: {relativePath.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Using provider: {p.Name}[/]\n");

            var response = await AnsiConsole.Status()
                .StartAsync("AI is reviewing the code...", async ctx =>
                {
                    // reviewContext comes from --context, may be null and is passed on unchanged.
                    return await p.ReviewAsync(code, reviewContext);
                });

            DisplayResponse(response);
        });
    }

    [ExcludeFromCodeCoverage(Justification = "Reads a file and dispatches it to a host AI provider, rendering the response (provider availability/response rendering covered separately).")]
    private static async Task RunFixAsync(NxContext context, string path, string issue, bool apply, string? provider)
    {
        await RunAiCommandAsync(context, provider, async (ai, p) =>
        {
            var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(context.RootDirectory, path);
            if (!File.Exists(fullPath))
            {
                AnsiConsole.MarkupLine($"[red]File does not exist: {path.EscapeMarkup()}[/]");
                return;
            }

            var code = await File.ReadAllTextAsync(fullPath);
            var relativePath = context.GetRelativePath(fullPath);

            AnsiConsole.MarkupLine($"[blue]Fixing: {relativePath.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Issue: {issue.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Using provider: {p.Name}[/]\n");

            var response = await AnsiConsole.Status()
                .StartAsync("AI is fixing the issue...", async ctx =>
                {
                    // The issue text is passed first and the code second.
                    return await p.FixAsync(issue, code);
                });

            // The response is rendered before the apply flag is looked at, so a failed fix shows
            // only its error line.
            DisplayResponse(response);

            if (apply && response.Success)
            {
                AnsiConsole.MarkupLine("\n[yellow]Note: --apply needs to extract the code block from the AI response; for now, copy the fixed code manually.[/]");
            }
        });
    }

    [ExcludeFromCodeCoverage(Justification = "Renders the default AI usage help and provider list to the console (provider availability covered separately).")]
    private static void RunDefault(NxContext context, bool listProviders)
    {
        // A new factory is created on each call, and the table reflects whatever it reports at
        // that moment.
        var factory = new AiProviderFactory(context);

        if (listProviders)
        {
            ListProviders(factory);
            return;
        }

        // Usage is written before the table, and ListProviders is still called at the end. The
        // default output therefore always includes provider status.
        AnsiConsole.MarkupLine("[yellow]Usage:[/]");
        AnsiConsole.MarkupLine("  nx ai check <path>     Use AI to check code for issues");
        AnsiConsole.MarkupLine("  nx ai explain <path>   Use AI to explain code");
        AnsiConsole.MarkupLine("  nx ai review <path>    AI code review");
        AnsiConsole.MarkupLine("  nx ai fix <path>       Use AI to fix issues");
        AnsiConsole.MarkupLine("");
        AnsiConsole.MarkupLine("[grey]Options:[/]");
        AnsiConsole.MarkupLine("  --provider <name>      Specify the AI provider");
        AnsiConsole.MarkupLine("  --list-providers       List all AI providers");
        AnsiConsole.MarkupLine("");
        ListProviders(factory);
    }

    /// <summary>
    /// Chooses a provider and runs the action only when one is usable. Each failure path prints its
    /// message and returns without calling the action, so the callbacks can rely on a non-null
    /// provider.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private static async Task RunAiCommandAsync(NxContext context, string? providerName, Func<AiProviderFactory, IAiProvider, Task> action)
    {
        var factory = new AiProviderFactory(context);
        IAiProvider? provider;

        // An explicit name is looked up and then checked for availability here. The default lookup
        // in the else branch gets no availability check in this method.
        if (!string.IsNullOrEmpty(providerName))
        {
            provider = factory.GetProvider(providerName);
            if (provider == null)
            {
                AnsiConsole.MarkupLine($"[red]Unknown provider: {providerName.EscapeMarkup()}[/]");
                ListProviders(factory);
                return;
            }
            if (!provider.IsAvailable)
            {
                // UnavailableReason may be null, in which case the text after the colon is empty.
                AnsiConsole.MarkupLine($"[red]Provider {provider.Name} is unavailable: {provider.UnavailableReason?.EscapeMarkup()}[/]");
                return;
            }
        }
        else
        {
            // Without a name, the factory's parameterless GetProvider picks the provider. A null
            // result means none could be chosen, and the install tips follow.
            provider = factory.GetProvider();
            if (provider == null)
            {
                AnsiConsole.MarkupLine("[red]No AI provider available[/]");
                AnsiConsole.MarkupLine("");
                ListProviders(factory);
                AnsiConsole.MarkupLine("");
                AnsiConsole.MarkupLine("[grey]Tips:[/]");
                AnsiConsole.MarkupLine("  - Install and sign in to Codex CLI: https://developers.openai.com/codex/cli");
                AnsiConsole.MarkupLine("  - Install Claude Code CLI: https://claude.ai/code");
                AnsiConsole.MarkupLine("  - Install Gemini CLI: https://docs.cloud.google.com/gemini/docs/codeassist/gemini-cli");
                AnsiConsole.MarkupLine("  - Or set the ANTHROPIC_API_KEY environment variable to use the Claude API");
                return;
            }
        }

        // The provider is non-null here because both null cases returned above.
        await action(factory, provider);
    }

    /// <summary>
    /// Prints one table row for each entry from factory.ListProviders(), deconstructing each entry
    /// into name, priority, availability and reason.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private static void ListProviders(AiProviderFactory factory)
    {
        AnsiConsole.MarkupLine("[cyan]AI provider status:[/]");

        var table = new Table();
        table.AddColumn("Provider");
        table.AddColumn("Priority");
        table.AddColumn("Status");
        table.AddColumn("Notes");

        foreach (var (name, priority, available, unavailableReason) in factory.ListProviders())
        {
            // The status cell keeps its markup on purpose. Only the notes text is escaped, since
            // it comes from the provider.
            var status = available ? "[green]Available[/]" : "[red]Unavailable[/]";
            // Available providers get an empty note, and unavailable ones without a reason also
            // get an empty note.
            var notes = available ? "" : unavailableReason ?? "";
            table.AddRow(name, priority.ToString(), status, notes.EscapeMarkup());
        }

        AnsiConsole.Write(table);
    }

    /// <summary>
    /// On failure, only the error line is printed, with no rules and no token count.
    /// </summary>
    private static void DisplayResponse(AiResponse response)
    {
        if (!response.Success)
        {
            AnsiConsole.MarkupLine($"[red]Error: {response.Error?.EscapeMarkup()}[/]");
            return;
        }

        AnsiConsole.Write(new Rule("[green]AI response[/]").LeftJustified());
        AnsiConsole.WriteLine();

        // Splits on '\n' and styles a few Markdown line prefixes. Every other line goes to
        // WriteLine, which does not parse markup, so brackets in the reply print literally.
        var lines = response.Content.Split('\n');
        foreach (var line in lines)
        {
            // "# " is tested first but cannot match "## " lines, because their second character is
            // '#'. For example, "## Summary" fails this test, and the next test prints "Summary"
            // after a blank line.
            if (line.StartsWith("# "))
            {
                AnsiConsole.MarkupLine($"[bold cyan]{line[2..].EscapeMarkup()}[/]");
            }
            else if (line.StartsWith("## "))
            {
                AnsiConsole.MarkupLine($"\n[bold blue]{line[3..].EscapeMarkup()}[/]");
            }
            else if (line.StartsWith("### "))
            {
                AnsiConsole.MarkupLine($"\n[bold]{line[4..].EscapeMarkup()}[/]");
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                // Both bullet markers are two characters wide, so slicing from index 2 drops the
                // marker. For example, "- item" becomes "• item" indented by two spaces.
                AnsiConsole.MarkupLine($"  [grey]•[/] {line[2..].EscapeMarkup()}");
            }
            else if (line.StartsWith("```"))
            {
                // Fence lines keep their backticks and are only greyed. Lines between fences fall
                // through to the plain branch.
                AnsiConsole.MarkupLine($"[grey]{line.EscapeMarkup()}[/]");
            }
            else
            {
                AnsiConsole.WriteLine(line);
            }
        }

        AnsiConsole.WriteLine();
        AnsiConsole.Write(new Rule().RuleStyle("grey"));

        // A token count of zero or less is not shown.
        if (response.TokensUsed > 0)
        {
            AnsiConsole.MarkupLine($"[grey]Token usage: {response.TokensUsed}[/]");
        }
    }
}

/*
 * Builds the "nx doc" command tree, sending each subcommand to either the current project's docs
 * (DocEngine) or the embedded NextUI docs (NextUIDocsProvider), depending on the -l flag that
 * several subcommands share. The list handlers print a Spectre table. The view handlers print
 * markdown in the terminal through a small line-by-line renderer. The open and html handlers make
 * sure the HTML cache is generated and then start the platform's browser. The cache and clear
 * subcommands report on and empty those caches, and cached per-document HTML files are found by
 * passing the doc name through SanitizePathName.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Spectre.Console;
using Nx.Docs;
using Nx.Engine;

namespace Nx.Commands;

/// <summary>
/// nx doc command - view project/NextUI docs.
/// </summary>
public static class DocCommand
{
    /// <summary>
    /// Both engines are created once, when the tree is built, and every handler lambda captures
    /// them. All subcommands therefore work against the same DocEngine and NextUIDocsProvider
    /// instances for the life of the command.
    /// </summary>
    public static Command Create(NxContext context)
    {
        var command = new Command("doc", "查看文档（默认 NextUI 文档，-l 查看本地项目文档）");
        // This single Option instance is attached to list, view, open, html and clear. Its default
        // of false selects the NextUI docs, so the local project docs are used only when -l or
        // --local is given.
        var localOption = new Option<bool>(new[] { "--local", "-l" }, "查看当前项目的文档（而非 NextUI 框架文档）");

        // Shared engines for the subcommands
        var localEngine = new DocEngine(context);
        // Both engines are constructed even when the invoked subcommand only needs one of them, or
        // neither.
        var nextUIProvider = new NextUIDocsProvider();

        // list subcommand
        var listCommand = new Command("list", "列出所有文档");
        listCommand.AddOption(localOption);
        // SetHandler binds lambda parameters by position from the symbols listed after the lambda,
        // so local receives the value of localOption.
        listCommand.SetHandler(local =>
        {
            if (local)
                ListLocalDocs(localEngine);
            else
                ListNextUIDocs(nextUIProvider);
        }, localOption);
        command.AddCommand(listCommand);

        // view subcommand
        var viewCommand = new Command("view", "在终端中查看文档内容");
        var viewNameArg = new Argument<string>("name", "文档名称或路径");
        viewCommand.AddArgument(viewNameArg);
        viewCommand.AddOption(localOption);
        // The symbol order (viewNameArg, localOption) must match the lambda's parameter order
        // (name, local), because binding is positional.
        viewCommand.SetHandler((name, local) =>
        {
            if (local)
                ViewLocalDoc(localEngine, name);
            else
                ViewNextUIDoc(nextUIProvider, name);
        }, viewNameArg, localOption);
        command.AddCommand(viewCommand);

        // open subcommand
        var openCommand = new Command("open", "在浏览器中查看文档");
        // The default-value factory makes the argument optional. An omitted name arrives as null,
        // and the open handlers treat null or empty as a request for the index page.
        var openNameArg = new Argument<string?>("name", () => null, "文档名称或路径（不指定则打开索引页）");
        openCommand.AddArgument(openNameArg);
        openCommand.AddOption(localOption);
        openCommand.SetHandler((name, local) =>
        {
            if (local)
                OpenLocalDoc(localEngine, name, context);
            else
                OpenNextUIDoc(nextUIProvider, name, context);
        }, openNameArg, localOption);
        command.AddCommand(openCommand);

        // html subcommand (alias for open)
        var htmlCommand = new Command("html", "在浏览器中查看文档（open 的别名）");
        // This is its own Argument instance, but the handler body is identical to open's, so both
        // commands behave the same.
        var htmlNameArg = new Argument<string?>("name", () => null, "文档名称或路径（不指定则打开索引页）");
        htmlCommand.AddArgument(htmlNameArg);
        htmlCommand.AddOption(localOption);
        htmlCommand.SetHandler((name, local) =>
        {
            if (local)
                OpenLocalDoc(localEngine, name, context);
            else
                OpenNextUIDoc(nextUIProvider, name, context);
        }, htmlNameArg, localOption);
        command.AddCommand(htmlCommand);

        // clear subcommand
        var clearCommand = new Command("clear", "清除文档缓存");
        var clearAllOption = new Option<bool>("--all", "清除所有版本的缓存");
        clearCommand.AddOption(clearAllOption);
        clearCommand.AddOption(localOption);
        clearCommand.SetHandler((clearAll, local) =>
        {
            // --all takes priority over -l. When both are given, every cache is cleared and the
            // local flag is ignored.
            if (clearAll)
            {
                // Size and count are read before ClearAllCache so the success message can report
                // what was removed. For example, 3 files totalling 2048 bytes print as "3 个文件, 2
                // KB".
                var (size, count, _) = localEngine.GetCacheInfo();
                if (count == 0)
                {
                    AnsiConsole.MarkupLine("[yellow]没有缓存需要清除。[/]");
                    return;
                }
                DocEngine.ClearAllCache();
                AnsiConsole.MarkupLine($"[green]已清除所有缓存: {count} 个文件, {FormatSize(size)}[/]");
            }
            else if (local)
            {
                // When IsCacheValid returns false, ClearCache is not called and the command
                // reports that there is nothing to clear.
                if (!localEngine.IsCacheValid())
                {
                    AnsiConsole.MarkupLine("[yellow]当前项目没有缓存需要清除。[/]");
                    return;
                }
                localEngine.ClearCache();
                AnsiConsole.MarkupLine("[green]已清除当前项目的文档缓存。[/]");
            }
            else
            {
                // Without --all or -l, only the NextUI cache is affected.
                if (!nextUIProvider.IsCacheValid())
                {
                    AnsiConsole.MarkupLine("[yellow]NextUI 文档没有缓存需要清除。[/]");
                    return;
                }
                nextUIProvider.ClearCache();
                AnsiConsole.MarkupLine("[green]已清除 NextUI 文档缓存。[/]");
            }
        }, clearAllOption, localOption);
        command.AddCommand(clearCommand);

        // cache info subcommand
        var cacheCommand = new Command("cache", "显示缓存信息");
        // This subcommand takes no -l option. It always reports whatever localEngine.GetCacheInfo
        // returns, under the shared DocEngine.CacheRootDirectory.
        cacheCommand.SetHandler(() =>
        {
            var (size, count, versions) = localEngine.GetCacheInfo();
            if (count == 0)
            {
                AnsiConsole.MarkupLine("[grey]没有文档缓存。[/]");
                return;
            }

            AnsiConsole.MarkupLine($"[bold]文档缓存信息[/]");
            AnsiConsole.MarkupLine($"  路径: [grey]{DocEngine.CacheRootDirectory}[/]");
            AnsiConsole.MarkupLine($"  文件数: [cyan]{count}[/]");
            AnsiConsole.MarkupLine($"  大小: [cyan]{FormatSize(size)}[/]");
            // versions is printed as a comma-separated list, for example "a, b".
            AnsiConsole.MarkupLine($"  版本: [grey]{string.Join(", ", versions)}[/]");
            AnsiConsole.MarkupLine("\n[grey]使用 [white]nx doc clear[/] 清除 NextUI 缓存，[white]nx doc clear -l[/] 清除本地项目缓存。[/]");
        });
        command.AddCommand(cacheCommand);

        // Default handler (no subcommand)
        command.SetHandler(() =>
        {
            // Runs only when "nx doc" is invoked without a subcommand. The usage text is fixed and
            // does not mention the html alias.
            AnsiConsole.MarkupLine("[bold]nx doc[/] - 文档查看器");
            AnsiConsole.MarkupLine("");
            AnsiConsole.MarkupLine("[yellow]用法:[/]");
            AnsiConsole.MarkupLine("  nx doc list           列出 NextUI 文档");
            AnsiConsole.MarkupLine("  nx doc list -l        列出当前项目文档");
            AnsiConsole.MarkupLine("  nx doc view <name>    在终端中查看 NextUI 文档");
            AnsiConsole.MarkupLine("  nx doc view <name> -l 在终端中查看本地文档");
            AnsiConsole.MarkupLine("  nx doc open           在浏览器中打开 NextUI 文档索引");
            AnsiConsole.MarkupLine("  nx doc open -l        在浏览器中打开本地项目文档索引");
            AnsiConsole.MarkupLine("  nx doc open <name>    在浏览器中打开指定文档");
            AnsiConsole.MarkupLine("  nx doc cache          显示缓存信息");
            AnsiConsole.MarkupLine("  nx doc clear          清除 NextUI 文档缓存");
            AnsiConsole.MarkupLine("  nx doc clear -l       清除本地项目文档缓存");
            AnsiConsole.MarkupLine("  nx doc clear --all    清除所有文档缓存");
            AnsiConsole.MarkupLine("");
            AnsiConsole.MarkupLine("[grey]默认显示 NextUI 框架文档，添加 -l/--local 查看当前项目文档。[/]");
        });

        return command;
    }

    // ========== NextUI docs handlers ==========

    [ExcludeFromCodeCoverage(Justification = "Console rendering of embedded NextUI doc listing.")]
    static void ListNextUIDocs(NextUIDocsProvider provider)
    {
        // ToList enumerates ListDocs once, so the empty check, the row loop and the final count
        // all use the same snapshot.
        var docs = provider.ListDocs().ToList();
        if (docs.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]未找到嵌入的 NextUI 文档。[/]");
            return;
        }

        AnsiConsole.MarkupLine("[bold blue]NextUI 框架文档[/]\n");

        var table = new Table();
        table.AddColumn("名称");
        table.AddColumn("标题");
        table.AddColumn("分类");

        foreach (var doc in docs)
        {
            // The category comes from the first directory segment of the doc's relative path; see
            // GetCategory.
            var category = GetCategory(doc.Path);
            table.AddRow(
                $"[cyan]{doc.Name.EscapeMarkup()}[/]",
                doc.Title?.EscapeMarkup() ?? "[grey]无标题[/]",
                $"[grey]{category}[/]"
            );
        }

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"\n[grey]共 {docs.Count} 个文档。使用 [white]nx doc view <name>[/] 查看，[white]nx doc open[/] 在浏览器中打开。[/]");
    }

    [ExcludeFromCodeCoverage(Justification = "Console rendering of an embedded NextUI doc.")]
    static void ViewNextUIDoc(NextUIDocsProvider provider, string name)
    {
        // FindDoc returns null for an unknown name, which prints the error plus a hint to run the
        // list command.
        var doc = provider.FindDoc(name);
        if (doc == null)
        {
            AnsiConsole.MarkupLine($"[red]未找到文档: {name.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]使用 [white]nx doc list[/] 查看所有可用文档。[/]");
            return;
        }

        // A null result means the content could not be read, which is reported separately from a
        // missing doc.
        var content = provider.ReadContent(doc);
        if (content == null)
        {
            AnsiConsole.MarkupLine($"[red]无法读取文档内容: {name.EscapeMarkup()}[/]");
            return;
        }

        // The rule title carries a "- NextUI" suffix, which tells this output apart from the local
        // view.
        AnsiConsole.Write(new Rule($"[cyan]{doc.DisplayTitle.EscapeMarkup()}[/] [grey]- NextUI[/]") { Justification = Justify.Left });
        AnsiConsole.MarkupLine($"[grey]路径: {doc.Path}[/]\n");

        RenderMarkdown(content);

        AnsiConsole.Write(new Rule().RuleStyle("grey"));
    }

    [ExcludeFromCodeCoverage(Justification = "Generates docs and launches a browser process.")]
    static void OpenNextUIDoc(NextUIDocsProvider provider, string? name, NxContext context)
    {
        // Ensure the NextUI docs are generated
        AnsiConsole.Status().Spinner(Spinner.Known.Dots).Start("正在生成 NextUI 文档...", ctx =>
        {
            // The returned index is discarded. The call is made so that the cache directory holds
            // index.html and the per-doc pages before any path below is built.
            provider.GetOrGenerateIndex();
        });

        // A null or empty name opens the generated index.html instead of a single document.
        if (string.IsNullOrEmpty(name))
        {
            OpenInBrowser(Path.Combine(NextUIDocsProvider.CacheDirectory, "index.html"), context);
            AnsiConsole.MarkupLine($"[green]已在浏览器中打开 NextUI 文档索引[/]");
            return;
        }

        var doc = provider.FindDoc(name);
        if (doc == null)
        {
            AnsiConsole.MarkupLine($"[red]未找到文档: {name.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]使用 [white]nx doc list[/] 查看所有可用文档。[/]");
            return;
        }

        // The cached HTML file uses the sanitized name
        var htmlPath = Path.Combine(NextUIDocsProvider.CacheDirectory, SanitizePathName(doc.Name) + ".html");
        // A missing per-doc file causes a full rebuild, not the regeneration of one page.
        if (!File.Exists(htmlPath))
        {
            // Fall back to regeneration
            AnsiConsole.MarkupLine("[yellow]文档文件未找到，尝试重新生成...[/]");
            // The cache is emptied before GenerateAllDocs, so the rebuild starts from an empty
            // directory.
            provider.ClearCache();
            provider.GenerateAllDocs();
        }

        OpenInBrowser(htmlPath, context);
        AnsiConsole.MarkupLine($"[green]已在浏览器中打开: {doc.DisplayTitle.EscapeMarkup()}[/]");
    }

    // ========== Local docs handlers ==========

    [ExcludeFromCodeCoverage(Justification = "Console rendering of local project doc listing.")]
    static void ListLocalDocs(DocEngine engine)
    {
        // Materialized once for the same reason as in ListNextUIDocs.
        var docs = engine.ListDocs().ToList();
        if (docs.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]未找到本地文档。[/]");
            // The hint names the two places local docs can come from: a docs/ folder of .md files,
            // or docs.directories in nx.json.
            AnsiConsole.MarkupLine("[grey]提示: 在 docs/ 目录下添加 .md 文件，或在 nx.json 中配置 docs.directories。[/]");
            return;
        }

        AnsiConsole.MarkupLine("[bold green]当前项目文档[/]\n");

        var table = new Table();
        table.AddColumn("名称");
        table.AddColumn("标题");
        table.AddColumn("路径");

        foreach (var doc in docs)
        {
            table.AddRow(
                $"[cyan]{doc.Name.EscapeMarkup()}[/]",
                doc.Title?.EscapeMarkup() ?? "[grey]无标题[/]",
                $"[grey]{doc.Path.EscapeMarkup()}[/]"
            );
        }

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"\n[grey]共 {docs.Count} 个文档。使用 [white]nx doc view <name> -l[/] 查看内容。[/]");
    }

    [ExcludeFromCodeCoverage(Justification = "Console rendering of a local project doc.")]
    static void ViewLocalDoc(DocEngine engine, string name)
    {
        // Names are resolved by engine.FindDoc, and a null result leads to the same
        // error-plus-hint pattern the NextUI handlers use.
        var doc = engine.FindDoc(name);
        if (doc == null)
        {
            AnsiConsole.MarkupLine($"[red]未找到文档: {name.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]使用 [white]nx doc list -l[/] 查看所有可用文档。[/]");
            return;
        }

        // Unlike the NextUI path, the content goes straight to RenderMarkdown without a null
        // check.
        var content = engine.ReadContent(doc);

        // No source suffix is added to the title here; only the NextUI view adds one.
        AnsiConsole.Write(new Rule($"[cyan]{doc.DisplayTitle.EscapeMarkup()}[/]") { Justification = Justify.Left });
        AnsiConsole.MarkupLine($"[grey]路径: {doc.Path.EscapeMarkup()}[/]\n");

        RenderMarkdown(content);

        AnsiConsole.Write(new Rule().RuleStyle("grey"));
    }

    [ExcludeFromCodeCoverage(Justification = "Generates docs, writes temp files, launches a browser process.")]
    static void OpenLocalDoc(DocEngine engine, string? name, NxContext context)
    {
        // In this branch OpenInBrowser runs inside the spinner callback, so the browser starts
        // while the status display is still active.
        if (string.IsNullOrEmpty(name))
        {
            // Open index
            AnsiConsole.Status().Spinner(Spinner.Known.Dots).Start("正在生成本地文档...", ctx =>
            {
                // Here GetOrGenerateIndex returns the index path that is opened, whereas the
                // NextUI call ignores its result.
                var index = engine.GetOrGenerateIndex();
                OpenInBrowser(index, context);
            });
            AnsiConsole.MarkupLine("[green]已在浏览器中打开本地文档索引[/]");
            return;
        }

        var doc = engine.FindDoc(name);
        if (doc == null)
        {
            AnsiConsole.MarkupLine($"[red]未找到文档: {name.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]使用 [white]nx doc list -l[/] 查看所有可用文档。[/]");
            return;
        }

        // Generate all docs first so the cache is up to date
        AnsiConsole.Status().Spinner(Spinner.Known.Dots).Start("正在生成文档...", ctx =>
        {
            // The result is ignored. The call is made so the per-doc HTML files exist before the
            // cached path is checked.
            engine.GetOrGenerateIndex();
        });

        // The file name in cache matches the sanitized doc name
        var cachedPath = Path.Combine(engine.CacheDirectory, SanitizePathName(doc.Name) + ".html");
        // When the cached page is absent, only this one document is converted, and the resulting
        // file is opened instead.
        if (!File.Exists(cachedPath))
        {
            // Fall back: render individually
            var content = engine.ReadContent(doc);
            // DisplayTitle becomes the page title passed to ConvertToHtml.
            var html = engine.ConvertToHtml(content, doc.DisplayTitle);
            // The temp file name uses the same sanitized name as the cached one. The file is
            // overwritten on each open and never removed here.
            var tempPath = Path.Combine(Path.GetTempPath(), $"nx-doc-{SanitizePathName(doc.Name)}.html");
            File.WriteAllText(tempPath, html);
            cachedPath = tempPath;
        }

        OpenInBrowser(cachedPath, context);
        AnsiConsole.MarkupLine($"[green]已在浏览器中打开: {doc.DisplayTitle.EscapeMarkup()}[/]");
    }

    // ========== Shared helpers ==========

    static string GetCategory(string relativePath)
    {
        // GetDirectoryName returns null or empty for a bare file name, and backslashes are
        // normalized so Windows separators split the same way. For example,
        // "components\\button.md" becomes "components" and maps to "组件", "intro.md" maps to "概览",
        // and "guides/a/b.md" yields "guides".
        var dir = Path.GetDirectoryName(relativePath)?.Replace('\\', '/');
        if (string.IsNullOrEmpty(dir) || dir == ".")
            return "概览";

        var parts = dir.Split('/');
        return parts[0] switch
        {
            "components" => "组件",
            "docs" => "文档",
            _ => parts[0]
        };
    }

    /// <summary>
    /// Splits on the platform's invalid file-name characters, drops the empty pieces, joins the
    /// rest with '_', and then turns spaces into '_'. Runs of invalid characters collapse into a
    /// single '_', and leading or trailing ones vanish. On a system where '/' is invalid, "a//b c"
    /// becomes "a_b_c". The invalid set differs by OS, so the same name can sanitize differently on
    /// different platforms.
    /// </summary>
    internal static string SanitizePathName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries)).Replace(' ', '_');
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the largest unit is reached, then prints up
    /// to two decimals. For example, 1536 gives "1.5 KB" and 0 gives "0 B". Values above the GB
    /// range stay in GB, so 5 TiB prints as "5120 GB".
    /// </summary>
    static string FormatSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        int order = 0;
        double len = bytes;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Render markdown content in terminal with formatting.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Renders markdown to AnsiConsole terminal output.")]
    static void RenderMarkdown(string content)
    {
        // Splitting on '\n' alone leaves a trailing '\r' on lines from CRLF input. The heading and
        // horizontal-rule branches trim it away, and the fence check matches on the prefix, so
        // neither is affected.
        var lines = content.Split('\n');
        // Fence state: while inCodeBlock is true, lines are buffered in codeLines along with the
        // fence's language tag, and nothing is printed until the closing fence.
        bool inCodeBlock = false;
        string codeLang = "";
        var codeLines = new List<string>();

        foreach (var line in lines)
        {
            // Code block
            if (line.TrimStart().StartsWith("```"))
            {
                // Any line whose trimmed start is ``` toggles the state, so an opening fence and a
                // closing fence are told apart only by inCodeBlock.
                if (inCodeBlock)
                {
                    // End code block - render with panel
                    var panel = new Panel(new Text(string.Join("\n", codeLines)))
                    {
                        // The code is wrapped in Text rather than markup, so brackets in the
                        // source are shown literally and need no escaping.
                        Border = BoxBorder.Rounded,
                        BorderStyle = new Style(Color.Grey)
                    };
                    // A header is added only when text followed the opening fence.
                    if (!string.IsNullOrEmpty(codeLang))
                        panel.Header = new PanelHeader($"[grey]{codeLang.EscapeMarkup()}[/]");
                    AnsiConsole.Write(panel);
                    codeLines.Clear();
                    inCodeBlock = false;
                }
                else
                {
                    inCodeBlock = true;
                    // The language is whatever follows the three backticks. For example,
                    // "```csharp " gives "csharp", and a bare "```" gives an empty language with
                    // no panel header.
                    codeLang = line.TrimStart().Substring(3).Trim();
                }
                continue;
            }

            // Inside a fence, lines are kept verbatim, so headings, lists and inline syntax are
            // not processed there.
            if (inCodeBlock)
            {
                codeLines.Add(line);
                continue;
            }

            // Headings
            if (line.StartsWith("# "))
            {
                // Heading checks run on the untrimmed line, so an indented "# x" falls through to
                // plain text. Heading text is escaped and gets no inline formatting.
                AnsiConsole.MarkupLine($"[bold cyan]{line.Substring(2).Trim().EscapeMarkup()}[/]");
                continue;
            }
            if (line.StartsWith("## "))
            {
                AnsiConsole.MarkupLine($"\n[bold blue]{line.Substring(3).Trim().EscapeMarkup()}[/]");
                continue;
            }
            if (line.StartsWith("### "))
            {
                AnsiConsole.MarkupLine($"\n[bold]{line.Substring(4).Trim().EscapeMarkup()}[/]");
                continue;
            }
            if (line.StartsWith("#### "))
            {
                AnsiConsole.MarkupLine($"\n[underline]{line.Substring(5).Trim().EscapeMarkup()}[/]");
                continue;
            }

            // Blockquote
            if (line.TrimStart().StartsWith("> "))
            {
                // Substring(2) removes the "> " marker. The quote body is escaped only, with no
                // inline formatting.
                var quoteText = line.TrimStart().Substring(2);
                AnsiConsole.MarkupLine($"[grey]│ {quoteText.EscapeMarkup()}[/]");
                continue;
            }

            // List items
            if (line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("* "))
            {
                // The indent is the count of leading whitespace characters, so a tab counts as one
                // and is reproduced as a single space. For example, "  - item" gives indent 2 and
                // listText "item".
                var indent = line.Length - line.TrimStart().Length;
                var indentStr = new string(' ', indent);
                var listText = line.TrimStart().Substring(2);
                AnsiConsole.MarkupLine($"{indentStr}[grey]•[/] {RenderInlineMarkup(listText)}");
                continue;
            }

            // Ordered list
            if (Regex.IsMatch(line.TrimStart(), @"^\d+\. "))
            {
                var indent = line.Length - line.TrimStart().Length;
                var indentStr = new string(' ', indent);
                // This captures the original number and the rest of the line. For example, "3.
                // Foo" prints a grey "3." followed by "Foo" with inline formatting applied.
                var match = Regex.Match(line.TrimStart(), @"^(\d+)\. (.*)");
                if (match.Success)
                {
                    AnsiConsole.MarkupLine($"{indentStr}[grey]{match.Groups[1].Value}.[/] {RenderInlineMarkup(match.Groups[2].Value)}");
                    continue;
                }
            }

            // Horizontal rule
            if (line.Trim() == "---" || line.Trim() == "***" || line.Trim() == "___")
            {
                // A trimmed line of exactly ---, *** or ___ becomes a grey rule; any longer run
                // falls through to plain text.
                AnsiConsole.Write(new Rule().RuleStyle("grey"));
                continue;
            }

            // Regular text with inline formatting
            AnsiConsole.MarkupLine(RenderInlineMarkup(line));
        }
    }

    /// <summary>
    /// Render inline markdown formatting in terminal.
    /// </summary>
    static string RenderInlineMarkup(string text)
    {
        // Escape first, then unescape our markup patterns
        var escaped = text.EscapeMarkup();

        // Bold: **text** or __text__
        escaped = Regex.Replace(escaped, @"\*\*(.+?)\*\*", "[bold]$1[/]");
        // The bold patterns run before the italic one, so "**a**" is already consumed as bold
        // before the single-asterisk pattern could match it.
        escaped = Regex.Replace(escaped, @"__(.+?)__", "[bold]$1[/]");

        // Italic: *text* or _text_
        escaped = Regex.Replace(escaped, @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", "[italic]$1[/]");

        // Inline code: `text`
        escaped = Regex.Replace(escaped, @"`(.+?)`", "[grey on grey23]$1[/]");

        // The returned string is Spectre markup with all user text escaped, so callers must pass
        // it to MarkupLine and not escape it again. For example, "**a** and `b`" becomes
        // "[bold]a[/] and [grey on grey23]b[/]".
        return escaped;
    }

    [ExcludeFromCodeCoverage(Justification = "Launches the OS browser process.")]
    static void OpenInBrowser(string path, NxContext context)
    {
        try
        {
            // The platform is picked from context flags. If none of IsMac, IsWindows or IsLinux is
            // true, nothing is launched and no message is printed.
            if (context.IsMac)
            {
                // ArgumentList passes the path as a single argument, so spaces in the path need no
                // manual quoting.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { path },
                    UseShellExecute = false
                });
            }
            else if (context.IsWindows)
            {
                // UseShellExecute makes the OS shell open the file with its associated
                // application, with the path itself as FileName.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            else if (context.IsLinux)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "xdg-open",
                    ArgumentList = { path },
                    UseShellExecute = false
                });
            }
        }
        catch (Exception ex)
        {
            // A failure to start the process is caught and reported together with the file path,
            // so the user can open it manually.
            AnsiConsole.MarkupLine($"[yellow]无法打开浏览器: {ex.Message.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]文件路径: {path}[/]");
        }
    }
}

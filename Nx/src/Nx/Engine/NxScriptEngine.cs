/*
 * Runs an optional nx.csx file from the project root as a C# script, so a project can add to the
 * command tree. NxScriptGlobals is the globals object, and its members appear to the script as
 * top-level names: the context, the root command, a shell runner rooted at the project directory,
 * and two log helpers. LoadProjectScriptsAsync reads, compiles and evaluates the script inside a
 * console status spinner. Any failure is printed with its stack trace and swallowed, so the caller
 * continues without the script's additions.
 */
using System;
using System.IO;
using System.CommandLine;
using System.Reflection;
using System.Threading.Tasks;
using Spectre.Console;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using System.Diagnostics.CodeAnalysis;

namespace Nx.Engine
{
    public class NxScriptGlobals
    {
        public NxContext? Context { get; set; }
        public RootCommand? RootCommand { get; set; }
        
        /// <summary>
        /// Context is dereferenced with !, so ShellRun may only be called once Context is set.
        /// LoadProjectScriptsAsync sets it before evaluation.
        /// </summary>
        public Action<string, string[]> ShellRun => (cmd, args) => 
            Shell.Run(cmd, args, Context!.RootDirectory, false);

        public Action<string> LogInfo => (msg) => AnsiConsole.MarkupLine($"[blue]INFO:[/] {msg}");
        public Action<string> LogSuccess => (msg) => AnsiConsole.MarkupLine($"[green]SUCCESS:[/] {msg}");
    }

    public static class NxScriptEngine
    {
        [ExcludeFromCodeCoverage(Justification = "Loads nx.csx from disk and compiles/evaluates it via Roslyn scripting — real filesystem IO and dynamic compilation.")]
        public static async Task LoadProjectScriptsAsync(NxContext context, RootCommand rootCommand)
        {
            string scriptPath = Path.Combine(context.RootDirectory, "nx.csx");
            // A missing script is not an error; the method returns without showing any status.
            if (!File.Exists(scriptPath)) return;

            await AnsiConsole.Status().StartAsync("正在加载项目脚本 nx.csx...", async ctx =>
            {
                try
                {
                    ctx.Status("正在加载项目脚本 nx.csx...");
                    string scriptContent = await File.ReadAllTextAsync(scriptPath);
                    
                    // The script can only use types from the default, command-line and nx
                    // assemblies and the listed namespaces unless it adds its own directives.
                    var options = ScriptOptions.Default
                        .AddReferences(typeof(System.CommandLine.RootCommand).Assembly)
                        .AddReferences(typeof(NxContext).Assembly)
                        .WithImports("System", "System.IO", "System.Collections.Generic", 
                                   "System.CommandLine", "Nx.Engine", "Spectre.Console");

                    var globals = new NxScriptGlobals { Context = context, RootCommand = rootCommand };
                    
                    // The script's return value is discarded. Only its side effects matter, such
                    // as commands it adds to RootCommand.
                    await CSharpScript.EvaluateAsync(scriptContent, options, globals);
                }
                catch (Exception ex)
                {
                    // The message is escaped because Spectre markup would otherwise read square
                    // brackets in it as style tags.
                    AnsiConsole.MarkupLine($"[red]加载项目脚本失败: {ex.Message.EscapeMarkup()}[/]");
                    AnsiConsole.WriteException(ex);
                }
            });
        }
    }
}

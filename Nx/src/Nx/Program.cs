/*
 * Entry point: builds one NxContext and registers the built-in subcommands on a root command that
 * all share it. It loads project scripts unless the only argument is --version, then runs the
 * parsed command and returns its exit code.
 */
using System.CommandLine;
using Nx.Commands;
using Nx.Engine;

var context = NxContext.Create();
var root = new RootCommand("NextUI CLI") { Name = "nx" };

root.AddCommand(InitCommand.Create(context));
root.AddCommand(NewCommand.Create(context));
root.AddCommand(DoctorCommand.Create(context));
root.AddCommand(DocCommand.Create(context));
root.AddCommand(SyncCommand.Create(context));
root.AddCommand(AiCommand.Create(context));
root.AddCommand(IdentityCommand.Create(context));
root.AddCommand(IconCommand.Create(context));
root.AddCommand(CheckCommand.Create(context));
root.AddCommand(LintCommand.Create(context));
root.AddCommand(BuildCommand.Create(context));
root.AddCommand(TestCommand.Create(context));
root.AddCommand(WatchCommand.Create(context));
root.AddCommand(StopCommand.Create(context));
root.AddCommand(DeployCommand.Create(context));
root.AddCommand(SampleXLinuxPublishCommand.Create(context));

// nx.csx is not loaded for a plain --version, so the launchers read a clean version line.
if (!(args.Length == 1 && args[0] == "--version"))
{
    // Runs after every built-in command is registered and is passed the same root command.
    await NxScriptEngine.LoadProjectScriptsAsync(context, root);
}

return await root.InvokeAsync(args);

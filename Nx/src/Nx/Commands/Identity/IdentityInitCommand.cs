using System.CommandLine;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands.Identity;

public static class IdentityInitCommand
{
    public static Command Create(NxContext context)
    {
        var command = new Command("init", "Interactive configuration wizard");
        var mockOption = new Option<bool>("--mock", "Initialize with Mock mode (for demo/testing)");
        var keycloakOption = new Option<bool>("--keycloak", "Initialize with Keycloak integration");
        var auth0Option = new Option<bool>("--auth0", "Initialize with Auth0 integration");
        var azureOption = new Option<bool>("--azure-ad", "Initialize with Azure AD integration");
        command.AddOption(mockOption);
        command.AddOption(keycloakOption);
        command.AddOption(auth0Option);
        command.AddOption(azureOption);

        command.SetHandler(ctx =>
        {
            var parse = ctx.ParseResult;
            var chosen = new[]
            {
                ("mock", parse.GetValueForOption(mockOption)),
                ("keycloak", parse.GetValueForOption(keycloakOption)),
                ("auth0", parse.GetValueForOption(auth0Option)),
                ("azure-ad", parse.GetValueForOption(azureOption))
            }.Where(x => x.Item2).Select(x => x.Item1).ToList();
            ctx.ExitCode = Run(context, chosen);
        });
        return command;
    }

    private static int Run(NxContext context, List<string> chosen)
    {
        if (chosen.Count > 1)
        {
            AnsiConsole.MarkupLine("[red]Choose only one of --mock, --keycloak, --auth0, --azure-ad.[/]");
            return 1;
        }

        var interactive = AnsiConsole.Profile.Capabilities.Interactive;
        string mode;
        if (chosen.Count == 1)
        {
            mode = chosen[0];
        }
        else if (!interactive)
        {
            AnsiConsole.MarkupLine("[red]nx identity init needs an interactive terminal; pass --mock, --keycloak, --auth0 or --azure-ad instead.[/]");
            return 1;
        }
        else
        {
            mode = AnsiConsole.Prompt(new SelectionPrompt<string>().Title("Identity mode").AddChoices(IdentitySettings.Modes));
        }

        var settings = IdentitySettings.CreateDefault(mode);
        if (settings.IsExternal)
        {
            if (interactive)
            {
                settings.Authority = AnsiConsole.Prompt(new TextPrompt<string>("Authority").DefaultValue(settings.Authority!));
                settings.ClientId = AnsiConsole.Prompt(new TextPrompt<string>("Client ID").DefaultValue(settings.ClientId!));
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]No terminal: edit authority/clientId in .nextui/identity.json.[/]");
            }
        }

        settings.Save(context.RootDirectory);
        AnsiConsole.MarkupLine($"[green]Identity settings written: {Markup.Escape(context.GetRelativePath(IdentitySettings.GetPath(context.RootDirectory)).Replace('\\', '/'))} ({mode})[/]");
        AnsiConsole.MarkupLine("Next steps:");
        AnsiConsole.MarkupLine("  nx identity demo     start the local DataServer with demo data");
        AnsiConsole.MarkupLine("  nx identity doctor   check the configuration and runtime");
        return 0;
    }
}

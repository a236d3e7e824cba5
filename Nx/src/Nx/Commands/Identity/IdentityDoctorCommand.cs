using System.CommandLine;
using System.Text.Json;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands.Identity;

public static class IdentityDoctorCommand
{
    /// <summary>
    /// Shared by all checks. A timeout after ten seconds surfaces as TaskCanceledException, which
    /// CheckDiscoveryAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static Command Create(NxContext context)
    {
        var command = new Command("doctor", "Check local identity configuration and runtime");
        command.SetHandler(async ctx => ctx.ExitCode = await RunAsync(context));
        return command;
    }

    private static async Task<int> RunAsync(NxContext context)
    {
        int passed = 0, failed = 0;
        void Pass(string text) { passed++; AnsiConsole.MarkupLine($"[green]✓[/] {Markup.Escape(text)}"); }
        void Fail(string text) { failed++; AnsiConsole.MarkupLine($"[red]✗[/] {Markup.Escape(text)}"); }
        int Summary()
        {
            AnsiConsole.MarkupLine($"identity doctor: {passed} passed, {failed} failed");
            return failed > 0 ? 1 : 0;
        }

        var path = IdentitySettings.GetPath(context.RootDirectory);
        // The remaining checks need the settings, so a missing file ends the run here.
        if (!File.Exists(path))
        {
            Fail(".nextui/identity.json not found (run nx identity init)");
            return Summary();
        }
        Pass(".nextui/identity.json present");

        IdentitySettings? settings;
        // Load throws JsonException for malformed JSON. A file holding just null loads as null,
        // handled below.
        try
        {
            settings = IdentitySettings.Load(context.RootDirectory);
        }
        catch (JsonException ex)
        {
            Fail($"invalid JSON: {ex.Message}");
            return Summary();
        }
        if (settings == null)
        {
            Fail("invalid JSON: the file holds null");
            return Summary();
        }
        Pass("valid JSON");

        if (IdentitySettings.Modes.Contains(settings.Mode)) Pass($"mode: {settings.Mode}");
        else Fail($"mode: '{settings.Mode}' is not one of {string.Join(", ", IdentitySettings.Modes)}");

        var problems = FindFieldProblems(settings);
        if (problems.Count == 0) Pass("fields: all required values set");
        else Fail($"fields: {string.Join("; ", problems)}");

        // Mock mode has no provider to contact.
        if (!settings.IsExternal)
        {
            AnsiConsole.MarkupLine("[grey]–[/] sign-in: mock mode, no provider");
        }
        else
        {
            // With no authority this URL is relative. GetAsync then throws
            // InvalidOperationException, which becomes a failing line; the field check has already
            // reported the missing authority.
            var discovery = $"{settings.Authority?.TrimEnd('/')}/.well-known/openid-configuration";
            var error = await CheckDiscoveryAsync(settings.Authority, discovery);
            if (error == null) Pass($"discovery {discovery} (issuer matches)");
            else Fail($"discovery {discovery}: {error}");
        }

        var server = settings.DataServer;
        if (IdentityDataServer.IsReady(server)) Pass($"DataServer {server.Host}:{server.Port} accepting connections");
        else Fail($"DataServer {server.Host}:{server.Port} not answering (run nx identity demo)");

        return Summary();
    }

    internal static List<string> FindFieldProblems(IdentitySettings settings)
    {
        var problems = new List<string>();
        var server = settings.DataServer;
        if (server == null)
        {
            problems.Add("dataServer missing");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(server.Host)) problems.Add("dataServer.host missing");
            // Valid TCP ports are 1 to 65535.
            if (server.Port is < 1 or > 65535) problems.Add("dataServer.port out of range");
            if (string.IsNullOrWhiteSpace(server.Database)) problems.Add("dataServer.database missing");
            if (string.IsNullOrWhiteSpace(server.User)) problems.Add("dataServer.user missing");
        }
        if (settings.IsExternal)
        {
            // A '<' counts as template text that was never filled in. Only the first problem of
            // each field is reported.
            if (string.IsNullOrWhiteSpace(settings.Authority)) problems.Add("authority missing");
            else if (settings.Authority.Contains('<')) problems.Add("authority still holds a placeholder");
            else if (!Uri.TryCreate(settings.Authority, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                problems.Add("authority is not an absolute http(s) URL");
            if (string.IsNullOrWhiteSpace(settings.ClientId)) problems.Add("clientId missing");
            else if (settings.ClientId.Contains('<')) problems.Add("clientId still holds a placeholder");
        }
        return problems;
    }

    /// <summary>Null when the discovery document answers 200 with the authority as its issuer.</summary>
    private static async Task<string?> CheckDiscoveryAsync(string? authority, string url)
    {
        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode) return $"HTTP {(int)response.StatusCode}";
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // GetString throws InvalidOperationException when issuer is not a string, and that is
            // caught below.
            var issuer = document.RootElement.TryGetProperty("issuer", out var value) ? value.GetString() : null;
            // Trailing slashes are ignored on both sides; the rest must match exactly, case
            // included.
            return string.Equals(issuer?.TrimEnd('/'), authority?.TrimEnd('/'), StringComparison.Ordinal)
                ? null
                : $"issuer '{issuer}' does not match the authority";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or UriFormatException or NotSupportedException)
        {
            return ex.Message;
        }
    }
}

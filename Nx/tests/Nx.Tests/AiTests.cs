using System.Diagnostics;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

/// <summary>nx ai through the CLI stand-ins on PATH and the messages-API stand-in that the test starts.</summary>
public class AiTests
{
    private static readonly string StandinBin = Path.Combine(RepoRoot, "stubs/ai/bin");
    private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH")!;

    private static Dictionary<string, string> Env(bool cli = true, string key = "") => new()
    {
        ["PATH"] = cli ? $"{StandinBin}:{SystemPath}" : SystemPath,
        ["ANTHROPIC_API_KEY"] = key
    };

    private static string Project(int lines = 12)
    {
        var root = TempDir();
        // Writes "int x1 = 1;" through "int xN = N;". The default of 12 gives the file the check
        // test expects as lines: 12.
        Write(root, "Calc.cs", string.Join("\n", Enumerable.Range(1, lines).Select(i => $"int x{i} = {i};")) + "\n");
        return root;
    }

    [Fact]
    public void Ai_shows_usage_and_the_provider_table()
    {
        var result = Run(Project(), Env(), "ai");
        Assert.True(result.Has("nx ai check <path>") && result.Has("AI provider status:"), result.Output);
        // Table rows are matched cell by cell, including the number column and the reason text for
        // an unavailable provider.
        Assert.True(result.Has("│ codex │ 1 │ Available │") && result.Has("│ claude-api │ 4 │ Unavailable │ ANTHROPIC_API_KEY is not set │"), result.Output);

        var bare = Run(Project(), Env(cli: false), "ai", "--list-providers");
        Assert.DoesNotContain("nx ai check", bare.Output);
        Assert.True(bare.Has("'gemini' not found on PATH"), bare.Output);
    }

    [Fact]
    public void Check_uses_the_first_available_provider_and_reads_the_file()
    {
        var root = Project();
        var result = Run(root, Env(), "ai", "check", "Calc.cs");
        Assert.True(result.Has("Analyzing: Calc.cs") && result.Has("Using provider: codex"), result.Output);
        Assert.True(result.Has("instruction: Check this code for issues and improvements") && result.Has("lines: 12"), result.Output);
        // Appending one line shows the file is read again on each run: the later check must report
        // 13 lines.
        File.AppendAllText(Path.Combine(root, "Calc.cs"), "int y = 0;\n");
        Assert.True(Run(root, Env(), "ai", "check", "Calc.cs", "--prompt", "Find races").Has("instruction: Find races"));
        Assert.True(Run(root, Env(), "ai", "check", "Calc.cs").Has("lines: 13"));
        // A missing path and a nonexistent path are each rejected with their own message.
        Assert.Contains("Please specify the path of the file to check", Run(root, Env(), "ai", "check").Output);
        Assert.Contains("File does not exist: x", Run(root, Env(), "ai", "check", "x").Output);
    }

    [Fact]
    public void Explain_review_and_fix_go_to_the_named_provider()
    {
        var root = Project();
        var explain = Run(root, Env(), "ai", "explain", "Calc.cs", "--provider", "claude");
        Assert.True(explain.Has("Using provider: claude") && explain.Has("instruction: Explain what this code does."), explain.Output);
        var review = Run(root, Env(), "ai", "review", "Calc.cs", "--context", "hot path", "--provider", "gemini");
        Assert.True(review.Has("gemini stand-in answer") && review.Has("context: hot path"), review.Output);
        var before = File.ReadAllText(Path.Combine(root, "Calc.cs"));
        // Even with --apply the file must stay byte-identical; the flag is only expected to appear
        // in the echoed output.
        var fix = Run(root, Env(), "ai", "fix", "Calc.cs", "--issue", "divide by zero", "--apply");
        Assert.True(fix.Has("Issue: divide by zero") && fix.Has("instruction: Fix this issue in the code: divide by zero") && fix.Has("--apply"), fix.Output);
        Assert.Equal(before, File.ReadAllText(Path.Combine(root, "Calc.cs")));
        // The same command without --issue must exit nonzero.
        Assert.NotEqual(0, Run(root, Env(), "ai", "fix", "Calc.cs").ExitCode);
    }

    [Fact]
    public void Claude_api_provider_posts_to_the_configured_server_and_shows_tokens()
    {
        var root = Project();
        var port = FreePort();
        using var standin = Process.Start(new ProcessStartInfo("python3", [Path.Combine(RepoRoot, "stubs/ai/anthropic_messages_standin.py"), "--port", port.ToString()]) { RedirectStandardError = true })!;
        try
        {
            var env = Env(cli: false, key: "test");
            env["ANTHROPIC_BASE_URL"] = $"http://127.0.0.1:{port}";
            NxResult result = Run(root, env, "ai", "explain", "Calc.cs", "--provider", "claude-api");
            // The server may not be listening yet, so explain is retried up to 20 more times, 250
            // ms apart (about 5 s), until Token usage appears.
            for (var i = 0; i < 20 && !result.Text.Contains("Token usage"); i++)
            {
                Thread.Sleep(250);
                result = Run(root, env, "ai", "explain", "Calc.cs", "--provider", "claude-api");
            }
            Assert.True(result.Has("claude-api stand-in answer") && result.Has("instruction: Explain what this code does."), result.Output);
            // The token count must be a positive integer with no leading zero.
            Assert.Matches(@"Token usage: [1-9]\d*", result.Output);
            // The STANDIN-FAIL prompt must come back as HTTP 500 along with the server's message.
            Assert.True(Run(root, env, "ai", "check", "Calc.cs", "--prompt", "STANDIN-FAIL").Has("HTTP 500: stand-in: failure requested"));
        }
        finally
        {
            // The server is killed before the next check, which expects the same port to refuse
            // connections.
            standin.Kill();
        }
        // With the server gone, the same base URL must give Connection refused.
        var down = Run(root, new Dictionary<string, string> { ["ANTHROPIC_API_KEY"] = "test", ["ANTHROPIC_BASE_URL"] = $"http://127.0.0.1:{port}" }, "ai", "explain", "Calc.cs", "--provider", "claude-api");
        Assert.True(down.Has("Error: Connection refused"), down.Output);
        // Without a key, the named API provider is refused before any request is made.
        Assert.True(Run(root, Env(), "ai", "explain", "Calc.cs", "--provider", "claude-api").Has("Provider claude-api is unavailable: ANTHROPIC_API_KEY is not set"));
    }

    [Fact]
    public void Errors_for_unknown_or_missing_providers_and_failing_answers()
    {
        var root = Project();
        // An unknown provider name prints the provider table after the error.
        var unknown = Run(root, Env(), "ai", "check", "Calc.cs", "--provider", "nosuch");
        Assert.True(unknown.Has("Unknown provider: nosuch") && unknown.Has("AI provider status:"), unknown.Output);
        // With no CLIs and no key, the error must point to the API key variable as an option.
        var none = Run(root, Env(cli: false), "ai", "check", "Calc.cs");
        Assert.True(none.Has("No AI provider available") && none.Has("ANTHROPIC_API_KEY environment variable"), none.Output);
        Assert.True(Run(root, Env(), "ai", "check", "Calc.cs", "--prompt", "STANDIN-FAIL").Has("Error: stand-in: failure requested"));
    }
}

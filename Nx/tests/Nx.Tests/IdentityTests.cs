/*
 * Tests nx identity end to end: init writes .nextui/identity.json for mock or provider modes, demo
 * drives a PostgreSQL DataServer, and doctor checks settings, discovery and the DataServer.
 * MockProject gives a test its own port by rewriting dataServer.port after init. Psql reads or
 * damages the database directly, behind nx's back, to check what nx reports. The demo test runs
 * its steps in one fixed order, because each relies on the data the previous step left. The wizard
 * test needs tmux and the doctor test needs python3 on PATH.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

/// <summary>Runs nx identity against a real PostgreSQL DataServer that the test starts and stops.</summary>
public class IdentityTests
{
    private static (string Root, int Port) MockProject()
    {
        var root = TempDir();
        // init must succeed first, because the port is patched into the file it writes.
        Assert.Equal(0, Run(root, "identity", "init", "--mock").ExitCode);
        var port = FreePort();
        var path = Path.Combine(root, ".nextui/identity.json");
        var json = JsonNode.Parse(File.ReadAllText(path))!;
        json["dataServer"]!["port"] = port;
        File.WriteAllText(path, json.ToJsonString());
        return (root, port);
    }

    private static string Psql(int port, string sql)
    {
        // -X skips any psqlrc, and -tA prints unaligned rows without headers, so results compare
        // as plain newline-joined values. The user and database must match what demo creates.
        var startInfo = new ProcessStartInfo("psql", ["-X", "-tA", "-h", "127.0.0.1", "-p", port.ToString(), "-U", "nextui", "-d", "nextui_identity", "-c", sql])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        return Exec(startInfo).Output.Trim();
    }

    [Fact]
    public void Usage_and_init_modes()
    {
        var root = TempDir();
        Assert.Contains("nx identity demo --backup-data <file>", Run(root, "identity").Output);

        var mock = Run(root, "identity", "init", "--mock");
        Assert.True(mock.Has("Identity settings written: .nextui/identity.json (mock)") && mock.Has("nx identity doctor"), mock.Output);
        // Mock mode writes no authority at all.
        Assert.DoesNotContain("authority", File.ReadAllText(Path.Combine(root, ".nextui/identity.json")));

        // Each provider flag writes its own placeholder authority and asks the user to edit
        // authority/clientId.
        foreach (var (flag, authority) in new[] { ("--keycloak", "https://<keycloak-host>/realms/<realm>"), ("--auth0", "https://<tenant>.auth0.com/"),
                     ("--azure-ad", "https://login.microsoftonline.com/<tenant-id>/v2.0") })
        {
            var result = Run(root, "identity", "init", flag);
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("edit authority/clientId", result.Output);
            Assert.Contains($"\"authority\": \"{authority}\"", File.ReadAllText(Path.Combine(root, ".nextui/identity.json")));
        }

        var before = File.ReadAllText(Path.Combine(root, ".nextui/identity.json"));
        // Conflicting mode flags fail, and the earlier file must stay byte-for-byte unchanged.
        var both = Run(root, "identity", "init", "--mock", "--auth0");
        Assert.Equal(1, both.ExitCode);
        Assert.Contains("Choose only one of --mock, --keycloak, --auth0, --azure-ad.", both.Text);
        Assert.Equal(before, File.ReadAllText(Path.Combine(root, ".nextui/identity.json")));

        // With no mode flag, init needs a terminal. Without one it exits 1 instead of prompting.
        var wizard = Run(TempDir(), "identity", "init");
        Assert.Equal(1, wizard.ExitCode);
        Assert.True(wizard.Has("needs an interactive terminal"), wizard.Output);
    }

    [Fact]
    public void Init_wizard_in_a_terminal_asks_mode_authority_and_client()
    {
        var root = TempDir();
        // A random session name keeps concurrent runs from attaching to each other's tmux session.
        var session = "nx" + Guid.NewGuid().ToString("N")[..8];
        void Tmux(params string[] args) => Exec(new ProcessStartInfo("tmux", args) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
        // NO_COLOR=1 keeps the prompts free of color codes. "sleep 30" keeps the pane alive after
        // nx exits until the finally block kills the session.
        Tmux("new-session", "-d", "-s", session, "-x", "120", "-y", "30", "-c", root,
            $"NO_COLOR=1 dotnet {Path.Combine(AppContext.BaseDirectory, "nx.dll")} identity init; sleep 30");
        try
        {
            Thread.Sleep(4000);
            // The 4 s wait covers dotnet startup before keys are sent. Down then Enter picks the
            // second mode option, which the assertions expect to be keycloak.
            Tmux("send-keys", "-t", session, "Down", "Enter");
            Thread.Sleep(1000);
            Tmux("send-keys", "-t", session, "http://127.0.0.1:18081/realms/nextui", "Enter");
            Thread.Sleep(1000);
            Tmux("send-keys", "-t", session, "nextui-app", "Enter");
            var path = Path.Combine(root, ".nextui/identity.json");
            // Waits up to 50 × 200 ms = 10 s for the wizard to write the file, then 300 ms more to
            // let the write finish.
            for (var i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(200);
            Thread.Sleep(300);
            var json = File.ReadAllText(path);
            Assert.Contains("\"mode\": \"keycloak\"", json);
            Assert.Contains("\"clientId\": \"nextui-app\"", json);
        }
        finally
        {
            Tmux("kill-session", "-t", session);
        }
    }

    [Fact]
    public void Demo_seeds_verifies_checks_resets_backs_up_restores_and_stops()
    {
        var (root, port) = MockProject();
        try
        {
            var start = Run(root, "identity", "demo");
            Assert.True(start.Has($"DataServer started on 127.0.0.1:{port}") && start.Has("seeded: 3 users, 3 roles, 4 user roles"), start.Output);
            Assert.Equal("admin\nalice\nbob", Psql(port, "select user_name from identity.users order by 1"));
            // A second demo detects the running server and does not seed again, so the user count
            // stays at 3.
            Assert.True(Run(root, "identity", "demo").Has("already running"));
            Assert.Equal("3", Psql(port, "select count(*) from identity.users"));

            var verify = Run(root, "identity", "demo", "--verify-data");
            Assert.Equal(0, verify.ExitCode);
            // A healthy seed prints 7 ✓ marks. Emptying user_roles afterwards shows the failure
            // line and exit code 1.
            Assert.Equal(7, verify.Text.Split('✓').Length - 1);
            Psql(port, "delete from identity.user_roles");
            var broken = Run(root, "identity", "demo", "--verify-data");
            Assert.Equal(1, broken.ExitCode);
            Assert.Contains("✗ identity.user_roles: 0/4 seed rows", broken.Output);

            Assert.Contains("schema identity recreated, seeded: 3 users, 3 roles, 4 user roles", Run(root, "identity", "demo", "--reset-data").Text);
            var ci = Run(root, "identity", "demo", "--ci-check");
            // The CI check provokes a unique violation (SQLSTATE 23505). Afterwards the count is
            // still 3, so the check leaves no rows behind.
            Assert.True(ci.ExitCode == 0 && ci.Has("duplicate user rejected (23505)") && ci.Has("9 passed, 0 failed"), ci.Output);
            Assert.Equal("3", Psql(port, "select count(*) from identity.users"));
            // Dropping the unique constraint makes the duplicate check fail, giving 8 passed, 1
            // failed.
            Psql(port, "alter table identity.users drop constraint users_user_name_key");
            var damaged = Run(root, "identity", "demo", "--ci-check");
            Assert.Equal(1, damaged.ExitCode);
            Assert.Contains("8 passed, 1 failed", damaged.Output);

            // Reset recreates the schema, so the constraint is back before backup. carol is added
            // as a row the seed never creates.
            Run(root, "identity", "demo", "--reset-data");
            Psql(port, "insert into identity.users(user_name, email, display_name) values ('carol', 'carol@nextui.local', 'Carol')");
            Assert.Equal(0, Run(root, "identity", "demo", "--backup-data", "backup.sql").ExitCode);
            Assert.Contains("CREATE TABLE identity.users", File.ReadAllText(Path.Combine(root, "backup.sql")));
            // Reset removes carol, so only the restore can bring carol back.
            Run(root, "identity", "demo", "--reset-data");
            Assert.Equal("", Psql(port, "select user_name from identity.users where user_name = 'carol'"));
            Assert.Equal(0, Run(root, "identity", "demo", "--restore-data", "backup.sql").ExitCode);
            Assert.Equal("carol", Psql(port, "select user_name from identity.users where user_name = 'carol'"));
            Assert.Equal(1, Run(root, "identity", "demo", "--restore-data", "missing.sql").ExitCode);
            // --stop combined with a data flag is rejected.
            Assert.Equal(1, Run(root, "identity", "demo", "--stop", "--reset-data").ExitCode);

            var doctor = Run(root, "identity", "doctor");
            Assert.True(doctor.ExitCode == 0 && doctor.Has("– sign-in: mock mode, no provider") && doctor.Has("identity doctor: 5 passed, 0 failed"), doctor.Output);
        }
        finally
        {
            // Stopping in finally shuts the server down even when an assertion above fails.
            Assert.Contains("DataServer stopped", Run(root, "identity", "demo", "--stop").Output);
        }
        // Once stopped, a second stop, --verify-data and doctor all report the server as down.
        // verify and doctor also exit with 1.
        Assert.Contains("not running", Run(root, "identity", "demo", "--stop").Output);
        var stopped = Run(root, "identity", "demo", "--verify-data");
        Assert.Equal(1, stopped.ExitCode);
        Assert.True(stopped.Has($"DataServer not running at 127.0.0.1:{port} (run nx identity demo)"), stopped.Output);
        Assert.Equal(1, Run(root, "identity", "doctor").ExitCode);
    }

    [Fact]
    public void Doctor_checks_the_discovery_document_and_the_settings()
    {
        var root = TempDir();
        Assert.True(Run(root, "identity", "doctor").Has("✗ .nextui/identity.json not found (run nx identity init)"));
        Run(root, "identity", "init", "--keycloak");
        // The keycloak template's placeholder authority fails the fields check.
        Assert.True(Run(root, "identity", "doctor").Has("✗ fields: authority still holds a placeholder"));

        var port = FreePort();
        // The authority points at a local port served by the python3 script. Empty database and
        // user fail the fields check, and port 1 leaves the DataServer unreachable.
        Write(root, ".nextui/identity.json", $"{{\"mode\":\"keycloak\",\"authority\":\"http://127.0.0.1:{port}/realms/nextui\",\"clientId\":\"nextui-app\",\"dataServer\":{{\"host\":\"127.0.0.1\",\"port\":1,\"database\":\"\",\"user\":\"\"}}}}");
        // The script may not be listening yet, so the loop below retries doctor up to 20 times,
        // 250 ms apart.
        using var standin = Process.Start(new ProcessStartInfo("python3", [Path.Combine(RepoRoot, "stubs/identity/oidc_discovery_standin.py"), "--port", port.ToString()])
        {
            RedirectStandardError = true
        })!;
        try
        {
            NxResult doctor = Run(root, "identity", "doctor");
            for (var i = 0; i < 20 && !doctor.Text.Contains("(issuer matches)"); i++)
            {
                Thread.Sleep(250);
                doctor = Run(root, "identity", "doctor");
            }
            Assert.True(doctor.Has($"✓ discovery http://127.0.0.1:{port}/realms/nextui/.well-known/openid-configuration (issuer matches)"), doctor.Output);
            Assert.True(doctor.Has("✗ fields: dataServer.database missing; dataServer.user missing"), doctor.Output);
        }
        finally
        {
            standin.Kill();
        }
        // With the script killed, discovery fails and doctor exits 1.
        var down = Run(root, "identity", "doctor");
        Assert.Equal(1, down.ExitCode);
        Assert.True(down.Has("✗ discovery"), down.Output);

        // An authority without a scheme fails as not an absolute http(s) URL. With port 1 not
        // answering, the totals come to 3 passed, 3 failed.
        Write(root, ".nextui/identity.json", "{\"mode\":\"keycloak\",\"authority\":\"localhost:18081/realms/nextui\",\"clientId\":\"nextui-app\",\"dataServer\":{\"host\":\"127.0.0.1\",\"port\":1,\"database\":\"d\",\"user\":\"u\"}}");
        var schemeless = Run(root, "identity", "doctor");
        Assert.True(schemeless.ExitCode == 1 && schemeless.Has("✗ fields: authority is not an absolute http(s) URL")
            && schemeless.Has("DataServer 127.0.0.1:1 not answering") && schemeless.Has("identity doctor: 3 passed, 3 failed"), schemeless.Output + schemeless.Error);

        // A file that does not parse is reported as invalid JSON.
        Write(root, ".nextui/identity.json", "{ broken");
        Assert.True(Run(root, "identity", "doctor").Has("✗ invalid JSON"));
    }
}

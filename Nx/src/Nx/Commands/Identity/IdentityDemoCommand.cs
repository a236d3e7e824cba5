/*
 * Builds the demo command, which starts, stops, verifies, resets, backs up or restores a local
 * PostgreSQL database for the identity demo. The handler accepts at most one action option, and
 * with none it starts and seeds the server. Every action other than start and stop first requires
 * pg_isready to succeed. When no settings load, mock defaults are used. Each action returns the
 * exit code, 0 or 1, that the handler sets.
 */
using System.CommandLine;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands.Identity;

public static class IdentityDemoCommand
{
    /// <summary>
    /// Start refuses any other host, because it launches the server on this machine.
    /// </summary>
    private static readonly string[] LoopbackHosts = ["127.0.0.1", "localhost", "::1"];

    public static Command Create(NxContext context)
    {
        var command = new Command("demo", "Start Identity demo environment");
        var stopOption = new Option<bool>("--stop", "Stop demo environment");
        var verifyOption = new Option<bool>("--verify-data", "Verify DataServer catalog/tables");
        var ciOption = new Option<bool>("--ci-check", "Run PostgreSQL DataServer regression checks");
        var resetOption = new Option<bool>("--reset-data", "Reset local PostgreSQL demo data");
        var backupOption = new Option<string?>("--backup-data", "Backup local PostgreSQL demo data") { ArgumentHelpName = "file" };
        var restoreOption = new Option<string?>("--restore-data", "Restore local PostgreSQL demo data") { ArgumentHelpName = "file" };
        command.AddOption(stopOption);
        command.AddOption(verifyOption);
        command.AddOption(ciOption);
        command.AddOption(resetOption);
        command.AddOption(backupOption);
        command.AddOption(restoreOption);

        command.SetHandler(ctx =>
        {
            var parse = ctx.ParseResult;
            var stop = parse.GetValueForOption(stopOption);
            var verify = parse.GetValueForOption(verifyOption);
            var ci = parse.GetValueForOption(ciOption);
            var reset = parse.GetValueForOption(resetOption);
            var backup = parse.GetValueForOption(backupOption);
            var restore = parse.GetValueForOption(restoreOption);
            // Counts the chosen actions: booleans that are set plus path options that were given.
            // More than one is rejected before settings are loaded.
            var given = new[] { stop, verify, ci, reset, backup != null, restore != null }.Count(x => x);
            if (given > 1)
            {
                AnsiConsole.MarkupLine("[red]Choose only one of --stop, --verify-data, --ci-check, --reset-data, --backup-data, --restore-data.[/]");
                ctx.ExitCode = 1;
                return;
            }

            var root = context.RootDirectory;
            var settings = IdentitySettings.Load(root);
            if (settings == null)
            {
                AnsiConsole.MarkupLine("[grey]No .nextui/identity.json: using the mock defaults (run nx identity init).[/]");
                settings = IdentitySettings.CreateDefault("mock");
            }

            // Stop and start come before the readiness check. Stop finds out for itself whether a
            // server runs, and start launches the server that the check would need.
            if (stop) { ctx.ExitCode = Stop(root); return; }
            if (given == 0) { ctx.ExitCode = Start(root, settings); return; }

            var server = settings.DataServer;
            if (!IdentityDataServer.IsReady(server))
            {
                AnsiConsole.MarkupLine($"[red]DataServer not running at {server.Host}:{server.Port} (run nx identity demo)[/]");
                ctx.ExitCode = 1;
                return;
            }
            // Exactly one action remains here, so when the first four are false, restore was given
            // and its value is non-null. File paths resolve against the project root, not the
            // current directory.
            ctx.ExitCode = verify ? Verify(root, server, constraintChecks: false)
                : ci ? Verify(root, server, constraintChecks: true)
                : reset ? Reset(root, server)
                : backup != null ? Backup(server, Path.GetFullPath(backup, root))
                : Restore(root, server, Path.GetFullPath(restore!, root));
        });
        return command;
    }

    private static string DataDirectory(string root) => Path.Combine(IdentityDataServer.DemoDirectory(root), "data");

    /// <summary>Prints the error (and the program's stderr) and gives exit code 1.</summary>
    private static int Fail(string message, ProcessResult? result = null)
    {
        AnsiConsole.MarkupLine($"[red]{Markup.Escape(message)}[/]");
        if (result != null && !string.IsNullOrWhiteSpace(result.Error)) AnsiConsole.WriteLine(result.Error.TrimEnd());
        return 1;
    }

    private static string? RequireTool(string name)
    {
        var tool = IdentityDataServer.FindTool(name);
        // Fail's exit code is discarded here; callers turn a null tool into exit code 1.
        if (tool == null) Fail($"{name} not found: install the Debian package postgresql");
        return tool;
    }

    private static int Start(string root, IdentitySettings settings)
    {
        var server = settings.DataServer;
        if (!LoopbackHosts.Contains(server.Host))
        {
            return Fail("demo manages only a local DataServer");
        }
        var initdb = RequireTool("initdb");
        var pgCtl = RequireTool("pg_ctl");
        if (initdb == null || pgCtl == null) return 1;

        var data = DataDirectory(root);
        var demo = IdentityDataServer.DemoDirectory(root);
        // PG_VERSION marks an initialized data directory, so initdb runs only on the first start.
        // The cluster uses trust authentication for the configured user.
        if (!File.Exists(Path.Combine(data, "PG_VERSION")))
        {
            Directory.CreateDirectory(demo);
            var init = IdentityDataServer.RunServerTool(root, initdb, ["-D", data, "-U", server.User, "--auth=trust", "-E", "UTF8"]);
            if (init.ExitCode != 0) return Fail("initdb failed", init);
        }

        // pg_ctl status exits 0 when a server runs on this data directory, which makes a repeated
        // start harmless.
        if (IdentityDataServer.RunServerTool(root, pgCtl, ["-D", data, "status"]).ExitCode == 0)
        {
            AnsiConsole.MarkupLine("[grey]DataServer already running[/]");
        }
        else
        {
            var log = Path.Combine(demo, "postgres.log");
            // -w waits until the server accepts connections. The server listens only on the
            // configured host and port, and the empty socket directory list turns off Unix
            // sockets, so clients connect over TCP.
            var started = IdentityDataServer.RunServerTool(root, pgCtl,
                ["-D", data, "-l", log, "-w", "-o", $"-p {server.Port} -c listen_addresses={server.Host} -c unix_socket_directories=''", "start"]);
            if (started.ExitCode != 0)
            {
                Fail("DataServer failed to start", started);
                // After the error, the tail of the server log is shown, up to its last ten lines.
                if (File.Exists(log)) AnsiConsole.WriteLine(string.Join("\n", File.ReadLines(log).TakeLast(10)));
                return 1;
            }
            AnsiConsole.MarkupLine($"[green]DataServer started on {server.Host}:{server.Port}[/]");
        }

        // A failed trivial query is taken to mean the database doesn't exist yet, so createdb is
        // tried. A failure with any other cause shows up as createdb failing.
        if (IdentityDataServer.Psql(root, server, "ping", "SELECT 1;").ExitCode != 0)
        {
            var created = IdentityDataServer.CreateDatabase(server);
            if (created.ExitCode != 0) return Fail("createdb failed", created);
        }

        var seeded = IdentityDataServer.EnsureSchemaAndSeed(root, server);
        if (seeded.ExitCode != 0) return Fail("schema setup failed", seeded);
        AnsiConsole.MarkupLine("[green]schema identity ready[/]");
        AnsiConsole.MarkupLine($"seeded: {IdentityDataServer.ReadCounts(root, server)}");
        AnsiConsole.MarkupLine($"connection: Host={server.Host};Port={server.Port};Database={server.Database};Username={server.User}");
        if (settings.IsExternal)
        {
            AnsiConsole.MarkupLine($"sign-in: {settings.Mode} at {Markup.Escape(settings.Authority ?? "")} (external, not started by nx)");
        }
        return 0;
    }

    private static int Stop(string root)
    {
        var data = DataDirectory(root);
        var pgCtl = IdentityDataServer.FindTool("pg_ctl");
        // A missing pg_ctl, an uninitialized data directory or a stopped server each count as not
        // running and succeed with exit code 0.
        if (pgCtl == null || !File.Exists(Path.Combine(data, "PG_VERSION"))
            || IdentityDataServer.RunServerTool(root, pgCtl, ["-D", data, "status"]).ExitCode != 0)
        {
            AnsiConsole.MarkupLine("[grey]not running[/]");
            return 0;
        }
        // Fast mode disconnects client sessions instead of waiting for them, and -w waits until
        // shutdown completes.
        var stopped = IdentityDataServer.RunServerTool(root, pgCtl, ["-D", data, "-m", "fast", "-w", "stop"]);
        if (stopped.ExitCode != 0) return Fail("pg_ctl stop failed", stopped);
        AnsiConsole.MarkupLine("[green]DataServer stopped[/]");
        return 0;
    }

    /// <summary>
    /// Returns one row of four booleans, printed as t or f: the schema, then the users, roles and
    /// user_roles tables, in that order.
    /// </summary>
    private const string ExistsSql = """
        SELECT exists(SELECT 1 FROM pg_namespace WHERE nspname = 'identity'),
               to_regclass('identity.users') IS NOT NULL, to_regclass('identity.roles') IS NOT NULL, to_regclass('identity.user_roles') IS NOT NULL;
        """;

    /// <summary>
    /// Each query counts the seed rows that match a stored row against all seed rows. The left
    /// joins keep unmatched seed rows in the total, so a missing user role turns 4|4 into 3|4.
    /// </summary>
    private static readonly (string Table, string Sql)[] SeedChecks =
    [
        ("identity.users", """
            SELECT count(*) FILTER (WHERE u.id IS NOT NULL), count(*) FROM jsonb_to_recordset(:'seed'::jsonb -> 'users') AS s(user_name text)
            LEFT JOIN identity.users u ON u.user_name = s.user_name;
            """),
        ("identity.roles", """
            SELECT count(*) FILTER (WHERE r.id IS NOT NULL), count(*) FROM jsonb_to_recordset(:'seed'::jsonb -> 'roles') AS s(name text)
            LEFT JOIN identity.roles r ON r.name = s.name;
            """),
        ("identity.user_roles", """
            SELECT count(*) FILTER (WHERE ur.user_id IS NOT NULL), count(*) FROM jsonb_to_recordset(:'seed'::jsonb -> 'userRoles') AS s(user_name text, role text)
            LEFT JOIN identity.users u ON u.user_name = s.user_name LEFT JOIN identity.roles r ON r.name = s.role
            LEFT JOIN identity.user_roles ur ON ur.user_id = u.id AND ur.role_id = r.id;
            """)
    ];

    /// <summary>Each constraint check runs in a transaction that is rolled back and reports the SQLSTATE it got.</summary>
    private static readonly (string Name, string Expected, string Sql)[] ConstraintChecks =
    [
        ("duplicate user rejected", "23505", "INSERT INTO identity.users(user_name, email, display_name) SELECT user_name, 'copy-' || email, display_name FROM identity.users ORDER BY id LIMIT 1;"),
        ("role link to a missing user rejected", "23503", "INSERT INTO identity.user_roles(user_id, role_id) SELECT (SELECT coalesce(max(id), 0) + 1000 FROM identity.users), (SELECT min(id) FROM identity.roles);")
    ];

    private static int Verify(string root, IdentityDataServerSettings server, bool constraintChecks)
    {
        int passed = 0, failed = 0;
        // Counts each result as passed or failed and prints it with PASS/FAIL in ci mode, or a
        // check mark otherwise. The text is markup-escaped before printing.
        void Line(bool ok, string text)
        {
            if (ok) passed++; else failed++;
            var mark = constraintChecks ? (ok ? "[green]PASS[/]" : "[red]FAIL[/]") : (ok ? "[green]✓[/]" : "[red]✗[/]");
            AnsiConsole.MarkupLine($"{mark} {Markup.Escape(text)}");
        }

        var exists = IdentityDataServer.Psql(root, server, "exists", ExistsSql);
        var flags = exists.Output.Trim().Split('|');
        // Anything other than exactly four fields means the catalog query failed, and all
        // remaining checks are skipped.
        if (exists.ExitCode != 0 || flags.Length != 4) return Fail("catalog query failed", exists);
        Line(flags[0] == "t", "schema identity");
        var tables = new[] { "identity.users", "identity.roles", "identity.user_roles" };
        for (var i = 0; i < tables.Length; i++) Line(flags[i + 1] == "t", $"table {tables[i]}");

        var seed = new Dictionary<string, string> { ["seed"] = IdentityDataServer.SeedJson };
        for (var i = 0; i < SeedChecks.Length; i++)
        {
            var (table, sql) = SeedChecks[i];
            // A seed check runs only when its own table and both the users and roles tables exist.
            // Otherwise it counts as a failure without querying.
            if (flags[i + 1] != "t" || flags[1] != "t" || flags[2] != "t")
            {
                Line(false, $"{table}: table missing");
                continue;
            }
            var counts = IdentityDataServer.Psql(root, server, "seed-check", sql, seed).Output.Trim().Split('|');
            // Passes when the matched and total seed counts are equal, as in 3/3. Output without
            // two fields shows ? and fails.
            Line(counts.Length == 2 && counts[0] == counts[1], $"{table}: {(counts.Length == 2 ? $"{counts[0]}/{counts[1]}" : "?")} seed rows");
        }

        if (constraintChecks)
        {
            foreach (var (name, expected, sql) in ConstraintChecks)
            {
                // A nested block's exception handler stores SQLSTATE in a temporary table, or
                // 00000 when the statement succeeds, and the final ROLLBACK discards any inserted
                // row. Reusing the first user's user_name should give 23505, a unique violation; a
                // user id 1000 past the largest should give 23503, a foreign key violation. With
                // no users, the first statement inserts nothing and gets 00000, which fails.
                var script = $"""
                    BEGIN;
                    CREATE TEMP TABLE ci_result(code text) ON COMMIT DROP;
                    DO $ci$ BEGIN
                        BEGIN
                            {sql}
                            INSERT INTO ci_result VALUES ('00000');
                        EXCEPTION WHEN others THEN INSERT INTO ci_result VALUES (SQLSTATE);
                        END;
                    END $ci$;
                    SELECT code FROM ci_result;
                    ROLLBACK;
                    """;
                var code = IdentityDataServer.Psql(root, server, "ci-check", script).Output.Trim();
                // Empty output, for example when psql failed before the SELECT, shows as no result
                // and fails.
                Line(code == expected, $"{name} ({(code == "" ? "no result" : code)})");
            }
            AnsiConsole.MarkupLine($"{passed} passed, {failed} failed");
        }
        // Verify-only mode prints no summary but still returns 1 on any failed check.
        return failed > 0 ? 1 : 0;
    }

    private static int Reset(string root, IdentityDataServerSettings server)
    {
        // CASCADE drops the tables and their rows along with the schema, after which the schema
        // and seed are rebuilt from scratch.
        var dropped = IdentityDataServer.Psql(root, server, "drop", "DROP SCHEMA IF EXISTS identity CASCADE;");
        var seeded = dropped.ExitCode == 0 ? IdentityDataServer.EnsureSchemaAndSeed(root, server) : dropped;
        if (seeded.ExitCode != 0) return Fail("reset failed", seeded);
        AnsiConsole.MarkupLine($"[green]schema identity recreated, seeded: {IdentityDataServer.ReadCounts(root, server)}[/]");
        return 0;
    }

    private static int Backup(IdentityDataServerSettings server, string file)
    {
        // Creates the parent directory of the absolute backup path, so a backup into a new folder
        // works.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var dumped = IdentityDataServer.Dump(server, file);
        if (dumped.ExitCode != 0) return Fail("pg_dump failed", dumped);
        AnsiConsole.MarkupLine($"[green]backup written: {Markup.Escape(file)}[/]");
        return 0;
    }

    private static int Restore(string root, IdentityDataServerSettings server, string file)
    {
        if (!File.Exists(file))
        {
            return Fail($"backup file not found: {file}");
        }
        // The file is replayed as plain SQL with ON_ERROR_STOP, so the restore stops at the first
        // failing statement and reports failure.
        var restored = IdentityDataServer.PsqlFile(server, file);
        if (restored.ExitCode != 0) return Fail("restore failed", restored);
        AnsiConsole.MarkupLine($"[green]restored from {Markup.Escape(file)}: {IdentityDataServer.ReadCounts(root, server)}[/]");
        return 0;
    }
}

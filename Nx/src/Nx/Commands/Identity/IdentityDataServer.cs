/*
 * Wraps the PostgreSQL command-line programs that run the identity demo's local database, keeping
 * its files under .nextui/identity-demo in the project root. The schema and seed SQL are
 * idempotent, so EnsureSchemaAndSeed can run on every start: it creates the identity schema's
 * three tables, then inserts the seed JSON, which psql receives as a variable. Program calls go
 * through Shell.Run silently with a two-minute timeout, and callers check the returned
 * ProcessResult.
 */
using System.Text.Json;
using Nx.Engine;

namespace Nx.Commands.Identity;

/// <summary>
/// The PostgreSQL DataServer behind the identity demo, driven through the PostgreSQL programs.
/// Values reach SQL only as psql variables (:'name'), never spliced into the SQL text.
/// </summary>
internal static class IdentityDataServer
{
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// IF NOT EXISTS on each statement lets this run where some or all objects already exist.
    /// Deleting a user or role cascades to its user_roles links.
    /// </summary>
    public const string SchemaSql = """
        CREATE SCHEMA IF NOT EXISTS identity;
        CREATE TABLE IF NOT EXISTS identity.users(id serial primary key, user_name text not null unique, email text not null unique,
            display_name text not null, is_active boolean not null default true, created_at timestamptz not null default now());
        CREATE TABLE IF NOT EXISTS identity.roles(id serial primary key, name text not null unique, description text);
        CREATE TABLE IF NOT EXISTS identity.user_roles(user_id int not null references identity.users(id) on delete cascade,
            role_id int not null references identity.roles(id) on delete cascade, primary key (user_id, role_id));
        """;

    /// <summary>
    /// Each insert reads its array out of the seed variable with jsonb_to_recordset and skips rows
    /// that clash with a unique key, so a rerun adds only missing rows. Links are found by joining
    /// user and role names, and the join drops any link whose user or role is absent.
    /// </summary>
    public const string SeedSql = """
        INSERT INTO identity.users(user_name, email, display_name)
            SELECT s.user_name, s.email, s.display_name FROM jsonb_to_recordset(:'seed'::jsonb -> 'users') AS s(user_name text, email text, display_name text)
            ON CONFLICT DO NOTHING;
        INSERT INTO identity.roles(name, description)
            SELECT s.name, s.description FROM jsonb_to_recordset(:'seed'::jsonb -> 'roles') AS s(name text, description text)
            ON CONFLICT DO NOTHING;
        INSERT INTO identity.user_roles(user_id, role_id)
            SELECT u.id, r.id FROM jsonb_to_recordset(:'seed'::jsonb -> 'userRoles') AS s(user_name text, role text)
            JOIN identity.users u ON u.user_name = s.user_name JOIN identity.roles r ON r.name = s.role
            ON CONFLICT DO NOTHING;
        """;

    /// <summary>
    /// Yields a single row of three counts, which psql -tA prints as, for example, 3|3|4.
    /// </summary>
    public const string CountsSql = "SELECT (SELECT count(*) FROM identity.users), (SELECT count(*) FROM identity.roles), (SELECT count(*) FROM identity.user_roles);";

    /// <summary>The demo data: 3 users, 3 roles and 4 user roles. Verify and ci-check match against it.</summary>
    public static readonly string SeedJson = JsonSerializer.Serialize(new
    {
        users = new[]
        {
            new { user_name = "admin", email = "admin@nextui.local", display_name = "Administrator" },
            new { user_name = "alice", email = "alice@nextui.local", display_name = "Alice" },
            new { user_name = "bob", email = "bob@nextui.local", display_name = "Bob" }
        },
        roles = new[]
        {
            new { name = "admin", description = "Administrators" },
            new { name = "editor", description = "Editors" },
            new { name = "viewer", description = "Viewers" }
        },
        userRoles = new[]
        {
            new { user_name = "admin", role = "admin" },
            new { user_name = "alice", role = "editor" },
            new { user_name = "alice", role = "viewer" },
            new { user_name = "bob", role = "viewer" }
        }
    });

    public static string DemoDirectory(string root) => Path.Combine(root, ".nextui", "identity-demo");

    /// <summary>The program on PATH, else the newest /usr/lib/postgresql/&lt;version&gt;/bin/&lt;name&gt;.</summary>
    public static string? FindTool(string name)
    {
        var onPath = Shell.FindOnPath(name);
        if (onPath != null) return onPath;
        const string pgRoot = "/usr/lib/postgresql";
        if (!Directory.Exists(pgRoot)) return null;
        // Only numerically named version directories count, newest first. With 15 and 16 present,
        // 16/bin/<name> is tried first, and 15 only when 16 lacks the program.
        return Directory.GetDirectories(pgRoot)
            .Select(dir => (dir, version: int.TryParse(Path.GetFileName(dir), out var v) ? v : -1))
            .Where(x => x.version >= 0)
            .OrderByDescending(x => x.version)
            .Select(x => Path.Combine(x.dir, "bin", name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>initdb and pg_ctl refuse to run as root, so as root they run as the postgres user.</summary>
    public static ProcessResult RunServerTool(string root, string tool, string[] arguments)
    {
        if (OperatingSystem.IsLinux() && Environment.IsPrivilegedProcess)
        {
            // Ownership of the whole demo directory goes to postgres first, so that user can write
            // the data directory and log kept there.
            Shell.Run("chown", ["-R", "postgres:postgres", DemoDirectory(root)], silent: true, timeout: ToolTimeout);
            return Shell.Run("runuser", ["-u", "postgres", "--", tool, .. arguments], silent: true, timeout: ToolTimeout);
        }
        return Shell.Run(tool, arguments, silent: true, timeout: ToolTimeout);
    }

    public static ProcessResult RunClient(string tool, string[] arguments) => Shell.Run(tool, arguments, silent: true, timeout: ToolTimeout);

    private static string[] ConnectionArguments(IdentityDataServerSettings s) => ["-h", s.Host, "-p", s.Port.ToString(), "-U", s.User];

    /// <summary>Runs a script file through psql; each variable is passed with -v and read in the script as :'name'.</summary>
    public static ProcessResult Psql(string root, IdentityDataServerSettings s, string name, string script, IReadOnlyDictionary<string, string>? variables = null)
    {
        var sqlDir = Path.Combine(DemoDirectory(root), "sql");
        Directory.CreateDirectory(sqlDir);
        // The script is written to sql/<name>.sql, replacing any earlier file of that name, and
        // psql reads it through -f.
        var file = Path.Combine(sqlDir, name + ".sql");
        File.WriteAllText(file, script);
        // -X skips any psqlrc file. -q and -tA reduce output to bare unaligned rows with | between
        // columns. ON_ERROR_STOP=1 makes psql stop at the first error with a nonzero exit code.
        List<string> arguments = ["-X", "-q", "-tA", "-v", "ON_ERROR_STOP=1", .. ConnectionArguments(s), "-d", s.Database];
        foreach (var (key, value) in variables ?? new Dictionary<string, string>())
        {
            arguments.Add("-v");
            arguments.Add($"{key}={value}");
        }
        arguments.Add("-f");
        arguments.Add(file);
        return RunClient("psql", [.. arguments]);
    }

    public static ProcessResult PsqlFile(IdentityDataServerSettings s, string file)
        => RunClient("psql", ["-X", "-q", "-v", "ON_ERROR_STOP=1", .. ConnectionArguments(s), "-d", s.Database, "-f", file]);

    public static ProcessResult CreateDatabase(IdentityDataServerSettings s) => RunClient("createdb", [.. ConnectionArguments(s), s.Database]);

    public static ProcessResult Dump(IdentityDataServerSettings s, string file)
        => RunClient("pg_dump", [.. ConnectionArguments(s), "-d", s.Database, "--schema=identity", "--clean", "--if-exists", "--no-owner", "-f", file]);

    public static bool IsReady(IdentityDataServerSettings s)
        => RunClient("pg_isready", ["-h", s.Host, "-p", s.Port.ToString(), "-d", s.Database, "-U", s.User]).ExitCode == 0;

    /// <summary>Creates the schema and its tables when missing, then adds the seed rows that are not there.</summary>
    public static ProcessResult EnsureSchemaAndSeed(string root, IdentityDataServerSettings s)
    {
        var schema = Psql(root, s, "schema", SchemaSql);
        // The seed step runs only after the schema step succeeds; otherwise the schema step's
        // failed result is returned.
        return schema.ExitCode != 0 ? schema : Psql(root, s, "seed", SeedSql, new Dictionary<string, string> { ["seed"] = SeedJson });
    }

    /// <summary>"3 users, 3 roles, 4 user roles", or null when the counts can't be read.</summary>
    public static string? ReadCounts(string root, IdentityDataServerSettings s)
    {
        var result = Psql(root, s, "counts", CountsSql);
        var parts = result.Output.Trim().Split('|');
        // Output "3|3|4" becomes "3 users, 3 roles, 4 user roles". A failed run, or any other
        // number of fields, gives null.
        return result.ExitCode == 0 && parts.Length == 3 ? $"{parts[0]} users, {parts[1]} roles, {parts[2]} user roles" : null;
    }
}

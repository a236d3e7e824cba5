/*
 * Runs the sync command's bundle subscriptions in real temp directories: adding kits, checking and
 * freezing them against the lock file, pinning versions and recovering a lost lock. State lives in
 * three places that the tests read or tamper with directly: .nextui/docs.lock, the managed and
 * scaffold files under docs, and marker blocks in AGENTS.md. Each test edits one of these by hand,
 * then checks what sync --check, --frozen or a plain sync reports and repairs.
 */
using System.Text.Json.Nodes;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

public class SyncTests
{
    private static string LockPath(string root) => Path.Combine(root, ".nextui/docs.lock");

    /// <summary>
    /// Overwrites one bundle's version in the lock JSON and leaves its hash alone, so check then
    /// treats the bundle as behind the embedded release.
    /// </summary>
    private static void SetLockVersion(string root, string id, string version)
    {
        var json = JsonNode.Parse(File.ReadAllText(LockPath(root)))!;
        json["bundles"]![id]!["version"] = version;
        File.WriteAllText(LockPath(root), json.ToJsonString());
    }

    [Fact]
    public void Add_subscribes_writes_the_kit_scaffold_pointer_and_lock()
    {
        var root = TempDir();
        var add = Run(root, "sync", "--add", "spec-kit");
        // Adding spec-kit must report a floating subscription at 1.0.0 and name one managed file
        // under docs/specs/kit and one scaffold file under docs/specs/app.
        Assert.True(add.Has("+ 订阅套件 spec-kit (floating)") && add.Has("nx sync spec-kit (1.0.0)") && add.Has("managed: docs/specs/kit/conventions/spec-conventions.md")
            && add.Has("scaffold: docs/specs/app/README.md"), add.Output);
        Assert.StartsWith("<!-- BEGIN NEXTUI-SPEC-KIT-POINTER hash=", File.ReadAllText(Path.Combine(root, "AGENTS.md")));
        Assert.Contains("# Shop 领域规格", File.ReadAllText(Path.Combine(root, "docs/specs/app/README.md")));
        // The lock entry for spec-kit must hold the version and an eight-hex-digit hash.
        Assert.Matches("\"spec-kit\": \\{\\s*\"version\": \"1.0.0\",\\s*\"hash\": \"[0-9a-f]{8}\"\\s*\\}", File.ReadAllText(LockPath(root)));

        // Comparing the write time shows that the second add rewrites nothing, not only that it
        // reports no change.
        var agentsMd = File.GetLastWriteTimeUtc(Path.Combine(root, "AGENTS.md"));
        Assert.True(Run(root, "sync", "--add", "spec-kit").Has("无变化（已是最新）。"));
        Assert.Equal(agentsMd, File.GetLastWriteTimeUtc(Path.Combine(root, "AGENTS.md")));
        Assert.True(Run(root, "sync", "--add", "nosuch").Has("未知套件 nosuch。当前 CLI 内嵌：agents, spec-kit"));

        Assert.True(Run(root, "sync", "--add", "agents").Has("+ 订阅套件 agents (floating)"));
        Assert.True(File.Exists(Path.Combine(root, "docs/agents/WINDOWS-MAUI-DPI-MIGRATION-GUIDE.md")));
        var agents = File.ReadAllText(Path.Combine(root, "AGENTS.md"));
        Assert.Contains("<!-- BEGIN NEXTUI-AGENTS hash=", agents);
        Assert.Contains("<!-- BEGIN NEXTUI-SPEC-KIT-POINTER hash=", agents);

        var orphan = TempDir();
        // This AGENTS.md already holds a hand-written pointer marker line plus user text. After
        // add and sync, that text survives and one more pointer marker is written, so splitting on
        // the marker gives exactly three pieces.
        Write(orphan, "AGENTS.md", "# Mine\n<!-- BEGIN NEXTUI-SPEC-KIT-POINTER hash=1234abcd -->\nkeep this\n");
        Run(orphan, "sync", "--add", "spec-kit");
        Run(orphan, "sync");
        var kept = File.ReadAllText(Path.Combine(orphan, "AGENTS.md"));
        Assert.True(kept.Contains("keep this") && kept.Split("BEGIN NEXTUI-SPEC-KIT-POINTER").Length == 3, kept);
    }

    [Fact]
    public void Check_frozen_and_sync_follow_drift_and_hand_edits()
    {
        var root = TempDir();
        Run(root, "sync", "--add", "spec-kit");
        Run(root, "sync", "--add", "agents");
        var clean = Run(root, "sync", "--check");
        Assert.True(clean.ExitCode == 0 && clean.Has("spec-kit: 最新 (1.0.0)") && clean.Has("agents: 最新 (hash="), clean.Output);

        var kitFile = Path.Combine(root, "docs/specs/kit/conventions/spec-conventions.md");
        // Appending to a managed file makes check exit 1 and name the changed file by its path
        // inside the kit tree.
        File.AppendAllText(kitFile, "edit\n");
        var edited = Run(root, "sync", "--check");
        Assert.True(edited.ExitCode == 1 && edited.Has("spec-kit: managed 树被手改/缺文件 (conventions/spec-conventions.md)"), edited.Output);
        // A stray file in the managed tree is removed by --frozen, which rebuilds the kit from the
        // version in the lock.
        Write(root, "docs/specs/kit/stray.md", "stray");
        var frozen = Run(root, "sync", "--frozen");
        Assert.True(frozen.ExitCode == 0 && frozen.Has("frozen: 已按 lock 物化 spec-kit 1.0.0。"), frozen.Output);
        Assert.Equal(0, Run(root, "sync", "--check").ExitCode);
        Assert.False(File.Exists(Path.Combine(root, "docs/specs/kit/stray.md")));

        // Rolling the lock back to 0.9.0 makes check report the bundle as behind; a plain sync
        // then brings it back to 1.0.0.
        SetLockVersion(root, "spec-kit", "0.9.0");
        var behind = Run(root, "sync", "--check");
        Assert.True(behind.ExitCode == 1 && behind.Has("spec-kit: 落后 0.9.0 → 1.0.0"), behind.Output);
        Run(root, "sync");
        Assert.Equal(0, Run(root, "sync", "--check").ExitCode);

        var agentsMd = Path.Combine(root, "AGENTS.md");
        // Changing the AGENTS block's recorded hash to a different value makes check report the
        // block as out of date. --frozen then refuses to repair it, while sync --bundle agents
        // rewrites that bundle.
        File.WriteAllText(agentsMd, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(agentsMd), "NEXTUI-AGENTS hash=[0-9a-f]{8}", "NEXTUI-AGENTS hash=00000000"));
        var stale = Run(root, "sync", "--check");
        Assert.True(stale.ExitCode == 1 && stale.Has("agents: 已过期"), stale.Output);
        var frozenStale = Run(root, "sync", "--frozen");
        Assert.True(frozenStale.ExitCode == 1 && frozenStale.Has("frozen: agents 与 lock 不一致。"), frozenStale.Output);
        Run(root, "sync", "--bundle", "agents");
        Assert.Equal(0, Run(root, "sync", "--check").ExitCode);
    }

    [Fact]
    public void Pin_upgrade_preview_and_path()
    {
        var root = TempDir();
        Run(root, "sync", "--add", "spec-kit");
        // Pinning to 0.9.0 is recorded even though that version cannot be materialized; check then
        // exits 0 and reports the newer release it is not taking.
        var pin = Run(root, "sync", "--pin", "spec-kit=0.9.0");
        Assert.True(pin.Has("已钉 spec-kit = 0.9.0。") && pin.Has("无法 materialize"), pin.Output);
        var check = Run(root, "sync", "--check");
        Assert.True(check.ExitCode == 0 && check.Has("spec-kit: 已钉 0.9.0（有新版 1.0.0，未取）"), check.Output);
        Assert.True(Run(root, "sync").Has("已钉在 0.9.0"));
        // A user file in the scaffold area must survive the upgrade untouched.
        Write(root, "docs/specs/app/mine.md", "mine");
        Assert.True(Run(root, "sync", "--upgrade").Has("↑ spec-kit 0.9.0 → 1.0.0"));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "docs/specs/app/mine.md")));
        // After --upgrade the lock still records pinned mode. Pinning to latest removes the mode
        // key, and pinning with no version freezes the bundle at the current 1.0.0.
        Assert.Contains("\"mode\": \"pinned\"", File.ReadAllText(LockPath(root)));
        Assert.True(Run(root, "sync", "--pin", "spec-kit=latest").Has("spec-kit 切回跟随最新。"));
        Assert.DoesNotContain("\"mode\"", File.ReadAllText(LockPath(root)));
        Assert.True(Run(root, "sync", "--pin", "spec-kit").Has("已冻结 spec-kit 于 1.0.0"));
        Assert.True(Run(root, "sync", "--pin", "foo").Has("foo 尚未订阅。"));

        var fresh = TempDir();
        // --preview prints what would be scaffolded but leaves the fresh directory holding only
        // nx.json.
        Assert.True(Run(fresh, "sync", "--add", "spec-kit", "--preview").Has("scaffold: docs/specs/app/README.md"));
        Assert.Equal(["nx.json"], Directory.EnumerateFileSystemEntries(fresh).Select(Path.GetFileName));
        // --path points the command at another root, here the one set up earlier in this test.
        Assert.True(Run(fresh, "sync", "--path", root, "--check").Has("spec-kit: 最新 (1.0.0)"));
    }

    [Fact]
    public void Legacy_agents_block_bootstraps_the_lock_but_a_pointer_alone_does_not()
    {
        var root = TempDir();
        Run(root, "sync", "--add", "agents");
        // With the lock gone, sync rebuilds it from AGENTS.md and lists agents, because that
        // bundle's block is still present.
        File.Delete(LockPath(root));
        Run(root, "sync");
        Assert.Contains("\"agents\"", File.ReadAllText(LockPath(root)));

        var pointerOnly = TempDir();
        Run(pointerOnly, "sync", "--add", "spec-kit");
        File.Delete(LockPath(pointerOnly));
        // A spec-kit pointer block on its own does not cause agents to be added when the lock is
        // rebuilt.
        Run(pointerOnly, "sync");
        Assert.DoesNotContain("agents", File.ReadAllText(LockPath(pointerOnly)));
    }
}

/*
 * Builds the `sync` command, which mirrors documentation bundles embedded in the CLI into a
 * project and records each bundle's mode, version and hash in the lock file. The handler reads
 * every option and passes them to Dispatch, which runs exactly one verb: add, pin, check, frozen,
 * upgrade, or the default sync. The writing verbs load the lock through BootstrapLock and hand
 * each bundle to SyncOneBundle, which updates the in-memory lock entry. They save the lock only
 * when not previewing. Check and frozen load the lock directly and never save it.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

/// <summary>
/// <c>nx sync</c> — 同步 NextUI 文档套件到本项目。默认同步所有已订阅套件；
/// <c>--bundle</c> 选套件；<c>--add</c> 订阅；<c>--pin</c> 钉/解钉；<c>--upgrade</c>
/// 升级；<c>--check</c> 只读漂移。
/// </summary>
public static class SyncCommand
{
    public static Command Create(NxContext context)
    {
        var command = new Command(
            "sync",
            "同步 NextUI 文档套件（agents / spec-kit）到本项目，按 .nextui/docs.lock 记录版本。");

        // The default-value lambda means an omitted `--path` resolves to the context root; the
        // handler also falls back to it if the value comes back null.
        var pathOption = new Option<string>(
            "--path",
            () => context.RootDirectory,
            "目标项目根目录（默认当前/上下文根）。");

        // With this flag both `--bundle a b` and `--bundle a --bundle b` collect into one array.
        var bundleOption = new Option<string[]>(
            "--bundle",
            "只同步指定套件（可重复）。默认同步所有已订阅套件。")
        {
            AllowMultipleArgumentsPerToken = true
        };

        var addOption = new Option<string>(
            "--add",
            "订阅一个套件并同步：`spec-kit` 跟随最新，或 `spec-kit=1.2.0` 钉版本。");

        var pinOption = new Option<string>(
            "--pin",
            "钉/解钉版本：`spec-kit` 冻结当前版本，`spec-kit=1.2.0` 钉到指定版本，`spec-kit=latest` 切回跟随最新。");

        var upgradeOption = new Option<bool>(
            "--upgrade",
            "把套件升级到当前 CLI 内嵌的最新版（只重写 kit/，不动 app/）。");

        var checkOption = new Option<bool>(
            "--check",
            "只检查漂移，不写入（落后/被篡改退 1；钉住但有新版仅提示退 0）。");

        var frozenOption = new Option<bool>(
            "--frozen",
            "严格按 docs.lock 安装/校验，用于可复现 CI。");

        var previewOption = new Option<bool>(
            "--preview",
            "预演：打印将写入的内容，不落盘。");
        // `--dry-run` is only an alias, so both spellings set the same boolean.
        previewOption.AddAlias("--dry-run");

        command.AddOption(pathOption);
        command.AddOption(bundleOption);
        command.AddOption(addOption);
        command.AddOption(pinOption);
        command.AddOption(upgradeOption);
        command.AddOption(checkOption);
        command.AddOption(frozenOption);
        command.AddOption(previewOption);

        command.SetHandler(ctx =>
        {
            // GetFullPath turns a relative `--path` into an absolute one against the current
            // working directory, so every later path combines from a fixed root.
            var root = System.IO.Path.GetFullPath(ctx.ParseResult.GetValueForOption(pathOption)
                                                  ?? context.RootDirectory);
            var only = ctx.ParseResult.GetValueForOption(bundleOption);
            var add = ctx.ParseResult.GetValueForOption(addOption);
            var pin = ctx.ParseResult.GetValueForOption(pinOption);
            var upgrade = ctx.ParseResult.GetValueForOption(upgradeOption);
            var check = ctx.ParseResult.GetValueForOption(checkOption);
            var frozen = ctx.ParseResult.GetValueForOption(frozenOption);
            var preview = ctx.ParseResult.GetValueForOption(previewOption);
            ctx.ExitCode = Dispatch(context, root, only, add, pin, upgrade, check, frozen, preview);
        });

        return command;
    }

    [ExcludeFromCodeCoverage(Justification = "CLI dispatch over the real filesystem/console; the per-verb logic is covered via internal methods against temp dirs.")]
    private static int Dispatch(
        NxContext context, string root, string[]? only,
        string? add, string? pin, bool upgrade, bool check, bool frozen, bool preview)
    {
        var console = AnsiConsole.Console;

        // Inside the framework repository every verb except `--check` returns 0 without touching
        // files; `--check` still runs its read-only comparison.
        if (context.IsNextUIFramework && !check)
        {
            console.MarkupLine("[grey]当前是 NextUI 框架仓库（套件源所在）。docs/spec-kit、docs/agents 即权威，不向自身同步。[/]");
            return 0;
        }

        try
        {
            var projectName = context.Config.Name;
            // An empty `--bundle` array becomes null so SelectTargets falls back to all subscribed
            // bundles instead of selecting nothing.
            var filter = only != null && only.Length > 0 ? new List<string>(only) : null;

            // Verb precedence is fixed by this order: add, pin, check, frozen, upgrade, then plain
            // sync. For example, `--add x --check` only adds, and `--check --upgrade` only checks.
            if (!string.IsNullOrWhiteSpace(add))
            {
                // AddBundle returns false only for an id the CLI does not embed, which maps to
                // exit code 1.
                return AddBundle(root, projectName, add!, preview, console) ? 0 : 1;
            }
            if (!string.IsNullOrWhiteSpace(pin))
            {
                Pin(root, projectName, pin!, preview, console);
                return 0;
            }
            // Check and frozen take no preview flag, so `--preview` has no effect on them.
            if (check)
            {
                return RunCheck(root, filter, console);
            }
            if (frozen)
            {
                return RunFrozen(root, projectName, console);
            }
            if (upgrade)
            {
                RunUpgrade(root, projectName, filter, preview, console);
                return 0;
            }
            RunSync(root, projectName, filter, preview, console);
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from any verb ends here as exit code 1. The message is escaped so
            // brackets in it are not parsed as Spectre markup.
            console.MarkupLine($"[red]nx sync 失败: {ex.Message.EscapeMarkup()}[/]");
            return 1;
        }
    }

    /// <summary>
    /// 默认：遍历 docs.lock 的已订阅套件并按其 Mode 同步。若 lock 为空
    /// 但项目已有 AGENTS.md 托管块，先将其订阅为 agents（Floating）。
    /// </summary>
    internal static IReadOnlyList<DocSyncOutcome> RunSync(
        string root, string projectName, IReadOnlyList<string>? only, bool preview, IAnsiConsole? console)
    {
        var lockFile = BootstrapLock(root);
        var targets = SelectTargets(lockFile, only);
        var outcomes = new List<DocSyncOutcome>();

        foreach (var id in targets)
        {
            var manifest = DocBundleLoader.LoadManifest(id);
            if (manifest is null)
            {
                // 已订阅但当前 CLI 不再内嵌的套件：保留 lock 记录，跳过。
                console?.MarkupLine($"[yellow]跳过未知套件 {id}（当前 CLI 未内嵌）。[/]");
                continue;
            }

            // A pinned entry whose version equals the embedded one still resyncs. Only a differing
            // pin is skipped, e.g. pinned 1.0.0 against embedded 1.2.0.
            var entry = lockFile.GetOrAdd(id);

            // 钉住且落后：冻结式 pin → 跳过（`nx sync --upgrade` 才动）。
            if (entry.IsPinned && SemVer.Compare(entry.Version, manifest.Version) != 0)
            {
                console?.MarkupLine($"[grey]{id}: 已钉在 {entry.Version}，当前 CLI 内嵌 {manifest.Version} — 跳过（`nx sync --upgrade` 升级，或 `--pin {id}=latest` 跟随最新）。[/]");
                continue;
            }

            var outcome = SyncOneBundle(root, projectName, manifest, entry, preview, console);
            if (outcome != null) outcomes.Add(outcome);
        }

        // Skipped ids and unknown bundles do not block the save. In preview the in-memory entry
        // changes made by SyncOneBundle are discarded.
        if (!preview) lockFile.Save(root);
        return outcomes;
    }

    /// <summary>解析 <c>--add spec</c>：订阅并同步（钉住若选 pin）。内嵌即按锁冻结；非内嵌版本提示 materialize 边界。</summary>
    internal static bool AddBundle(string root, string projectName, string spec, bool preview, IAnsiConsole? console)
    {
        var (id, pinVersion) = ParseSpec(spec);
        var manifest = DocBundleLoader.LoadManifest(id);
        if (manifest is null)
        {
            console?.MarkupLine($"[red]未知套件 {id}。当前 CLI 内嵌：{string.Join(", ", DocBundleLoader.DiscoverBundleIds())}[/]");
            return false;
        }

        var lockFile = BootstrapLock(root);
        var entry = lockFile.GetOrAdd(id);
        // Both a bare id and `id=latest` (any letter case) subscribe as floating. Any other text
        // after `=`, including an empty string, becomes a pin.
        if (pinVersion is not null && !pinVersion.Equals("latest", StringComparison.OrdinalIgnoreCase))
        {
            entry.Mode = "pinned";
            entry.Version = SemVer.Normalize(pinVersion);
        }
        else
        {
            entry.Mode = "floating";
        }

        console?.MarkupLine($"[green]+ 订阅套件 {id}[/] ({entry.Mode}{(entry.IsPinned ? " " + entry.Version : "")})");

        // When the requested pin differs from the embedded version, no files are written. The
        // entry is still saved with the pin so later checks see the intent, and the call counts as
        // success.
        if (entry.IsPinned && SemVer.Compare(entry.Version, manifest.Version) != 0)
        {
            // 冻结式 pin：当前 CLI 内嵌不出它想要的旧版真实内容。诚实提示边界，
            // 仍记录意图（Check 会把它报为 PinnedNewerAvailable），不伪造内容。
            console?.MarkupLine($"[yellow]注意: 当前 CLI 内嵌 {id} {manifest.Version}，无法 materialize 钉住的 {entry.Version}（冻结式 pin 只能冻结你已有的版本）。已记录意图；要取得 {entry.Version} 请把 NextUI.Cli 固定到内嵌该版本的构建。[/]");
            if (!preview) lockFile.Save(root);
            return true;
        }

        // The outcome is discarded here; success is already decided once the bundle is known.
        SyncOneBundle(root, projectName, manifest, entry, preview, console);
        if (!preview) lockFile.Save(root);
        return true;
    }

    /// <summary>解析 <c>--pin spec</c>：钉到指定/冻结/解钉。内嵌即写入；非内嵌记录意图并提示边界。</summary>
    internal static void Pin(string root, string projectName, string spec, bool preview, IAnsiConsole? console)
    {
        var (id, version) = ParseSpec(spec);
        var lockFile = BootstrapLock(root);

        // Pin never subscribes. For an unknown subscription it prints a hint and returns before
        // any save.
        if (!lockFile.IsSubscribed(id))
        {
            console?.MarkupLine($"[yellow]{id} 尚未订阅。先运行 `nx sync --add {id}`。[/]");
            return;
        }

        var entry = lockFile.GetOrAdd(id);
        var manifest = DocBundleLoader.LoadManifest(id);

        // A bare id freezes whatever version the lock already records and syncs nothing.
        if (version is null)
        {
            entry.Mode = "pinned";
            console?.MarkupLine($"[green]已冻结 {id} 于 {entry.Version}[/]；`nx sync` 不再覆盖其 managed 树。");
        }
        else if (version.Equals("latest", StringComparison.OrdinalIgnoreCase))
        {
            entry.Mode = "floating";
            console?.MarkupLine($"[green]{id} 切回跟随最新[/]。");
            // If the bundle is no longer embedded, the switch to floating is still saved but no
            // files are written.
            if (manifest != null) SyncOneBundle(root, projectName, manifest, entry, preview, console);
        }
        else
        {
            entry.Mode = "pinned";
            entry.Version = SemVer.Normalize(version);
            console?.MarkupLine($"[green]已钉 {id} = {entry.Version}[/]。");
            // Files are written only when the requested pin equals the embedded version. For
            // example, pinning 1.2.0 with 1.2.0 embedded resyncs, while pinning 1.0.0 only records
            // the pin.
            if (manifest != null && SemVer.Compare(entry.Version, manifest.Version) == 0)
                SyncOneBundle(root, projectName, manifest, entry, preview, console);
            else if (manifest != null)
                console?.MarkupLine($"[yellow]当前 CLI 内嵌 {id} {manifest.Version} ≠ {entry.Version}，无法 materialize 旧版字节（冻结式 pin 的边界）。已记录意图。[/]");
        }

        if (!preview) lockFile.Save(root);
    }

    /// <summary>把已订阅套件升级到当前 CLI 内嵌的最新版（只重写 kit/，不动 app/）。</summary>
    internal static IReadOnlyList<DocSyncOutcome> RunUpgrade(
        string root, string projectName, IReadOnlyList<string>? only, bool preview, IAnsiConsole? console)
    {
        var lockFile = BootstrapLock(root);
        var targets = SelectTargets(lockFile, only);
        var outcomes = new List<DocSyncOutcome>();

        foreach (var id in targets)
        {
            var manifest = DocBundleLoader.LoadManifest(id);
            // Unlike RunSync, unknown ids are skipped here without any message.
            if (manifest is null) continue;

            var entry = lockFile.GetOrAdd(id);
            var from = entry.Version;
            // There is no pin check, so pinned bundles are rewritten as well. SyncOneBundle moves
            // their Version to the embedded one while their Mode stays pinned.
            var outcome = SyncOneBundle(root, projectName, manifest, entry, preview, console);
            if (outcome != null)
            {
                outcomes.Add(outcome);
                // This line is printed in preview too, where nothing on disk changes.
                console?.MarkupLine($"[green]↑ {id} {from} → {manifest.Version}[/]（只重写 managed，未动 app/）。");
            }
        }

        if (!preview) lockFile.Save(root);
        return outcomes;
    }

    /// <summary>
    /// frozen（严格模式）：按 docs.lock 验证；任一不一致退非零。
    /// </summary>
    internal static int RunFrozen(string root, string projectName, IAnsiConsole? console)
    {
        // This uses Load rather than BootstrapLock, so a project with only an AGENTS.md managed
        // block and an empty lock passes frozen with 0.
        var lockFile = DocsLock.Load(root);
        if (lockFile.Bundles.Count == 0)
        {
            console?.MarkupLine("[grey]docs.lock 无订阅 — frozen 无事可做。[/]");
            return 0;
        }

        var anyBad = false;
        foreach (var (id, entry) in lockFile.Bundles)
        {
            var manifest = DocBundleLoader.LoadManifest(id);
            if (manifest is null)
            {
                console?.MarkupLine($"[red]frozen: 套件 {id} 未内嵌于当前 CLI。[/]");
                anyBad = true;
                continue;
            }

            // For the managed-block bundle only a Stale result fails; an up-to-date or absent
            // block passes.
            if (manifest.MirrorMode == DocMirrorMode.ManagedBlock)
            {
                var stale = SyncAgentsCommand.IsStale(root, out _, out _);
                if (stale == SyncAgentsCommand.StalenessStatus.Stale)
                {
                    console?.MarkupLine($"[red]frozen: {id} 与 lock 不一致。[/]");
                    anyBad = true;
                }
                continue;
            }

            var files = DocBundleLoader.LoadBundleFiles(id);
            // Only Tampered is acted on below. FloatingBehind and PinnedNewerAvailable do not fail
            // frozen mode.
            var check = DocSyncEngine.Check(root, manifest, files, entry);

            if (check.Status == DocDriftStatus.Tampered)
            {
                // 钉的版本≠内嵌 → 无法按 lock materialize（边界）；同版本 → 按 lock 物化。
                if (SemVer.Compare(entry.Version, manifest.Version) == 0)
                {
                    // This rewrites the managed tree from the embedded files. The lock entry is
                    // neither updated nor saved here.
                    DocSyncEngine.Sync(root, manifest, files, projectName, false);
                    console?.MarkupLine($"[green]frozen: 已按 lock 物化 {id} {entry.Version}。[/]");
                }
                else
                {
                    console?.MarkupLine($"[red]frozen: {id} 钉在 {entry.Version}，当前 CLI 内嵌 {manifest.Version}，且 managed 树缺失/被改 — 请提交 kit/ 树或固定 CLI 版本。[/]");
                    anyBad = true;
                }
            }
        }

        // Every bundle is visited before returning, so all problems are printed rather than only
        // the first.
        return anyBad ? 1 : 0;
    }

    /// <summary>
    /// --check：只读漂移检测。纯 NextUI floating 套件落后 或 managed 树被
    /// 手改/缺文件 → 退 1；pinned 且有新版但其余一致 → 退 0 仅提示。
    /// AGENTS.md 套件沿用既有过期判定。
    /// </summary>
    internal static int RunCheck(string root, IReadOnlyList<string>? only, IAnsiConsole? console)
    {
        var lockFile = DocsLock.Load(root);

        // 兼容：lock 为空但有 AGENTS.md 托管块 → 视作隐式已订阅 agents（Floating）。
        var legacyWithoutLock = lockFile.Bundles.Count == 0
                                && SyncAgentsCommand.ReadStampedHash(System.IO.Path.Combine(root, "AGENTS.md")) != null;

        var targets = SelectTargets(lockFile, only);
        // This mirrors BootstrapLock but reads only: with no --bundle filter, agents is added to
        // the targets list, and the lock itself is never touched.
        if (legacyWithoutLock && (only == null || only.Count == 0) && !targets.Contains("agents"))
            targets = new List<string>(targets) { "agents" };

        // No subscriptions and no legacy block counts as nothing to check and exits 0.
        if (targets.Count == 0)
        {
            console?.MarkupLine("[grey]本项目未订阅任何文档套件。[/]");
            return 0;
        }

        var anyIssue = false;
        foreach (var id in targets)
        {
            var manifest = DocBundleLoader.LoadManifest(id);
            // Ids the CLI does not embed are skipped without a message and do not count as an
            // issue.
            if (manifest is null) continue;

            if (manifest.MirrorMode == DocMirrorMode.ManagedBlock)
            {
                // agents 沿用 AGENTS.md 托管块过期判定（sha256）。
                var status = SyncAgentsCommand.IsStale(root, out var actual, out var block);
                if (status == SyncAgentsCommand.StalenessStatus.UpToDate)
                    console?.MarkupLine($"[green]{id}: 最新[/] (hash={actual})");
                else if (status == SyncAgentsCommand.StalenessStatus.Stale)
                {
                    console?.MarkupLine($"[yellow]{id}: 已过期[/] — 运行 `nx sync --bundle {id}`");
                    anyIssue = true;
                }
                else
                    console?.MarkupLine($"[grey]{id}: 未应用（无 AGENTS.md 托管块）。[/]");
                continue;
            }

            // GetOrAdd may alter the in-memory lock, but RunCheck never saves it, so checking
            // stays read-only on disk.
            var entry = lockFile.GetOrAdd(id);
            var files = DocBundleLoader.LoadBundleFiles(id);
            var check = DocSyncEngine.Check(root, manifest, files, entry);

            // Only FloatingBehind and Tampered set the failing exit code; PinnedNewerAvailable is
            // informational.
            switch (check.Status)
            {
                case DocDriftStatus.UpToDate:
                    console?.MarkupLine($"[green]{id}: 最新[/] ({check.LockVersion})");
                    break;
                case DocDriftStatus.PinnedNewerAvailable:
                    console?.MarkupLine($"[blue]{id}: 已钉 {check.LockVersion}（有新版 {check.EmbeddedVersion}，未取）[/]");
                    break;
                case DocDriftStatus.FloatingBehind:
                    console?.MarkupLine($"[yellow]{id}: 落后 {check.LockVersion} → {check.EmbeddedVersion}[/] — 运行 `nx sync`");
                    anyIssue = true;
                    break;
                case DocDriftStatus.Tampered:
                    console?.MarkupLine($"[red]{id}: managed 树被手改/缺文件 ({check.OffendingFile?.EscapeMarkup()})[/] — 运行 `nx sync --upgrade --bundle {id}` 恢复");
                    anyIssue = true;
                    break;
            }
        }

        return anyIssue ? 1 : 0;
    }

    // ---------------------------------------------------------------
    // 单套件同步的内核
    // ---------------------------------------------------------------

    /// <summary>
    /// 同步一个套件并把结果写回 lock 条目（version/hash）。
    /// agents → 委托 SyncAgentsCommand（AGENTS.md 托管块）；
    /// 其余纯 NextUI → DocSyncEngine.Sync(Floating)。preview 只打印不落盘。
    /// </summary>
    private static DocSyncOutcome? SyncOneBundle(
        string root, string projectName, DocBundleManifest manifest, DocsLockEntry entry,
        bool preview, IAnsiConsole? console)
    {
        // The managed-block bundle writes into AGENTS.md through SyncAgentsCommand instead of
        // DocSyncEngine. Its hash is read back from the written file.
        if (manifest.MirrorMode == DocMirrorMode.ManagedBlock)
        {
            if (!preview)
            {
                var files = DocBundleLoader.LoadBundleFiles(manifest.Id);
                // The sync writes first and IsStale then reads back the stamped hash. Reversing
                // the order would store the previous hash.
                SyncAgentsCommand.RunSync(root, console, files);
                // 记录与 hook 相同的内容哈希供 --check 比对。
                SyncAgentsCommand.IsStale(root, out var h, out _);
                entry.Version = manifest.Version;
                entry.Hash = h ?? "";
            }
            else
            {
                // In preview the entry is untouched, so the returned outcome carries whatever hash
                // the lock already held.
                console?.MarkupLine($"[grey](preview) 将同步 {manifest.Id} → AGENTS.md 托管块。[/]");
            }
            // This branch always returns an outcome listing AGENTS.md, even in preview, so callers
            // count it as handled.
            return new DocSyncOutcome(manifest.Id, manifest.Version, entry.Hash,
                new[] { "AGENTS.md" }, Array.Empty<string>(), true);
        }

        var files2 = DocBundleLoader.LoadBundleFiles(manifest.Id);
        var outcome = DocSyncEngine.Sync(root, manifest, files2, projectName, preview);
        // The entry is updated even in preview. Every caller skips saving when previewing, so the
        // change stays in memory.
        entry.Version = manifest.Version;
        entry.Hash = outcome.Hash;

        // The pointer file is written only on a real run, after the managed files exist.
        if (!preview) SpecKitPointer.Write(root, manifest, files2);

        if (console != null)
        {
            console.MarkupLine($"[bold]nx sync[/] {manifest.Id} ({manifest.Version})");
            foreach (var f in outcome.ManagedWritten) console.MarkupLine($"  managed: [green]{f.EscapeMarkup()}[/]");
            foreach (var f in outcome.Scaffolded) console.MarkupLine($"  scaffold: [blue]{f.EscapeMarkup()}[/]");
            // When the engine reports no managed writes and no scaffolds, a no-change line is
            // printed so the bundle still shows output.
            if (outcome.ManagedWritten.Count == 0 && outcome.Scaffolded.Count == 0)
                console.MarkupLine("  [grey]无变化（已是最新）。[/]");
        }

        return outcome;
    }

    /// <summary>
    /// 载入 lock；若 lock 为空但已有 AGENTS.md 托管块，将 agents 设为
    /// 已订阅（Floating）——亦是 hook 会同步的既有套件（见 Check 的 legacy 兼容）。
    /// </summary>
    private static DocsLock BootstrapLock(string root)
    {
        var lockFile = DocsLock.Load(root);
        // The bootstrap only changes the in-memory lock; it reaches disk only when a calling verb
        // saves it.
        if (lockFile.Bundles.Count == 0
            && SyncAgentsCommand.ReadStampedHash(System.IO.Path.Combine(root, "AGENTS.md")) != null)
        {
            lockFile.GetOrAdd("agents").Mode = "floating";
        }
        return lockFile;
    }

    /// <summary>
    /// 选套件：显式 --bundle 优先；否则默认全部已订阅套件（只读，不落盘）。
    /// 定序用 Ordinal，仅取确定顺序。
    /// </summary>
    private static List<string> SelectTargets(DocsLock lockFile, IReadOnlyList<string>? only)
    {
        // An explicit list is copied as given: order and duplicates are kept, and ids not yet
        // subscribed are allowed.
        if (only != null && only.Count > 0) return new List<string>(only);
        // Ordinal ordering makes runs repeatable. For example, keys {"spec-kit", "agents"} are
        // visited as agents then spec-kit, and uppercase sorts before lowercase.
        return lockFile.Bundles.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    // ---------------------------------------------------------------
    // 解析
    // ---------------------------------------------------------------

    /// <summary>
    /// 解析 `&lt;id&gt;=&lt;version&gt;`：返回 (id, 版本或 null)。无版本时版本为 null
    /// （用于 --pin 解钉 → Floating）。
    /// </summary>
    private static (string Id, string? Version) ParseSpec(string spec)
    {
        // The split happens at the first `=`. For example, " spec-kit = 1.2.0 " gives ("spec-kit",
        // "1.2.0"), "a=b=c" gives ("a", "b=c"), and "spec-kit=" gives ("spec-kit", ""), which is
        // not null.
        var eq = spec.IndexOf('=');
        if (eq >= 0)
        {
            var id = spec[..eq].Trim();
            var ver = spec[(eq + 1)..].Trim();
            return (id, ver);
        }
        // Without `=` the version is null, which AddBundle treats as floating and Pin treats as
        // freezing the current version.
        return (spec.Trim(), null);
    }
}

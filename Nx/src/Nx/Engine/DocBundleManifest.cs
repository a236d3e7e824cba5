using System.Text.Json.Serialization;

namespace Nx.Engine;

/// <summary>
/// Wire model for the <c>nx-doc.json</c> a doc-bundle project ships at its root. It is the per-project
/// contribution to the shared docs library: the bundle id+version (the library's namespace — also the dedupe key
/// for transitive bundle-provided deps), how it mirrors (<b>mirrorMode</b>) into the consumer's
/// <c>docs/_vendor/&lt;id&gt;/</c> (which folder, and how), the relative dirs its <c>docs/</c> links into, and
/// (S5) the deps it wants scaffolded in advance. It rides inside the project's tar so the restorer reads identity +
/// layout from the nupkg alone — no catalog access.
/// </summary>
public sealed class DocBundleManifest
{
    /// <summary>The bundle's identity — the <c>@project:&lt;id&gt;</c> namespace it serves. Exact catalog id required.</summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    /// <summary>Human-facing name shown in restored <c>docs/_vendor/.../INDEX.md</c>.</summary>
    [JsonPropertyName("displayName")] public string DisplayName { get; init; } = "";
    /// <summary>The bundle version — the library's version. Two different ids with the same version both land.</summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "0.0.0";
    /// <summary>How the shipped <c>docs/</c> tree mirrors into the consumer's <c>docs/_vendor/&lt;id&gt;/</c> (S3):<c>Copy</c>
    /// (default) — files copied to the SAME relative paths (byte-identical, prior enterprise/lib shape);<c>TwoTree</c> —
    /// bare <c>READ.md</c> is the shipped manual tree nested under <c>:Project/</c>, custom <c>.md</c> goes under
    /// <c>:Local/</c>, and the restorer generates a non-destructive mapping index at <c>_vendor/.../INDEX.md</c>;
    /// <c>ManagedBlock</c> — files copied at the same relative paths (like Copy) BUT the bundle's
    /// <c>_vendor/&lt;id&gt;/MAP.md</c> content is spliced into the consumer's intermediary <c>docs/INDEX.md</c> at the
    /// caret markers, so the consumer's docs <i>link</i> into the bundle through their own index — no nested
    /// <c>INDEX.md</c> under the bundle's <c>_vendor/</c> folder (the bundle's authored <c>MAP.md</c> doubles as the
    /// managed-block content), browsable as a docs overview, used where TwoTree's extra index is overkill (e.g.
    /// <c>@project:skills</c>).</summary>
    [JsonPropertyName("mirrorMode")] public string MirrorModeRaw { get; init; } = "Copy";
    /// <summary>
    /// Matching is exact and case-sensitive, so "twotree", "managedblock", an empty string or any
    /// unknown value all fall back to Copy instead of failing. The raw string is what round-trips
    /// on the wire, and this projection is never serialized.
    /// </summary>
    [JsonIgnore] public DocMirrorMode MirrorMode => MirrorModeRaw switch
    {
        "TwoTree" => DocMirrorMode.TwoTree,
        "ManagedBlock" => DocMirrorMode.ManagedBlock,
        _ => DocMirrorMode.Copy,
    };
    /// <summary>The ONE top-level <c>docs/</c> folder the restorer owns and FULLY REPLACES on restore: the bundle's shipped
    /// <c>docs/</c> content (<c>READ.md</c>, <c>INDEX.md</c>, <c>MAP.md</c>, a <c>SKILL.md</c> it bears, …) materializes at
    /// <c>docs/&lt;ManagedSubdir&gt;/**</c> (i.e. the manual lands at <c>docs/_vendor/&lt;id&gt;/**</c>),
    /// while every OTHER consumer doc the project ships in <c>docs/</c> — an <c>OSS.md</c>, an <c>EULA.md</c>, site content —
    /// is materialized at its plain <c>docs/</c> path AS bundle-provided docs for its registered dependents. One owned folder
    /// = the manual idempotently converging to exactly the project, never entangled with consumer content; consumers reach the
    /// manual via <c>docs/_vendor/&lt;id&gt;/**</c>.</summary>
    [JsonPropertyName("ownedSubdir")] public string OwnedSubdir { get; init; }
    /// <summary>The destination root. Always the consumer's own <c>docs/</c> (<c>docs/_vendor/&lt;id&gt;/**</c>) — the manual
    /// fully replaces that ONE owned folder on restore; each non-<see cref="OwnedSubdir"/> consumer doc the project ships in
    /// <c>docs/</c> lands at the same relative path under <c>docs/</c> AS bundle-provided docs for its dependents. The legacy
    /// single-tree model was the <c>_vendor/</c> folder fully replacing a whole <c>docs/</c> tree. Kept on the manifest for
    /// wire compatibility; left at its default.</summary>
    [JsonPropertyName("managedSubdir")] public string ManagedSubdir { get; init; } = "docs";
    /// <summary>Deps the PUBLISHER is volunteering to be scaffolded into every consumer of this bundle (S5):
    /// every consumer's docs INDEX will carry a row per entry in its non-destructive <c>NX-BUNDLE-DEPS</c> block,
    /// and is listed in the bundle's <c>INDEX.md</c> "On this install" section at restore. Pure rider — docs only,
    /// no project install (that is the consumer's own <c>dependencies</c> / <c>nx install</c> concern).</summary>
    [JsonPropertyName("scaffold")] public List<ScaffoldEntry> Scaffold { get; init; } = [];
    /// <summary>Explicit additional owned top-level dirs (TwoTree): relative to the project root, exact dir or
    /// <c>&lt;prefix&gt;*</c> (e.g. <c>["examples", "examples-*", "skills*"]</c>). The implicit owned dir is
    /// <c>docs/</c> itself; this lets a publisher declare additions without explicit knowledge of every branch.</summary>
    [JsonPropertyName("scaffoldDirs")] public List<string> ScaffoldDirs { get; init; } = [];
}

/// <summary>How a bundle's files reach a project; see <see cref="DocBundleManifest.MirrorModeRaw"/>.</summary>
public enum DocMirrorMode
{
    Copy,
    TwoTree,
    ManagedBlock
}

/// <summary>One entry of a manifest's <c>scaffold</c> list; nx reads none of its fields.</summary>
public sealed class ScaffoldEntry
{
}

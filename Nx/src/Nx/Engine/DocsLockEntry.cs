using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Engine;

/// <summary>
/// One lock pin. <b>Mode</b> path-addresses the mirrored copy:<c>floating</c> (default, omitted on the wire) /
/// <c>fixed</c> = <c>docs/_vendor/:Project/&lt;name&gt;/</c>; <c>pinned</c> = <c>docs/_vendor/:Project/&lt;name&gt;/&lt;version&gt;/</c>;
/// the same three forms address the <i>local</i> copy under <c>_vendor/:LocalProject/</c>. The
/// <c>docs/_vendor/:Project/</c> tree is the tracked authority the mirror optimizes against;
/// <c>docs/_vendor/:LocalProject/</c> is the runtime copy for nx projects not under consumer source control.
/// </summary>
public sealed class DocsLockEntry
{
    /// <summary>
    /// Mode is compared case-insensitively in IsPinned, but any value other than "pinned",
    /// including an unknown one, is treated as not pinned by that check.
    /// </summary>
    public string Mode { get; set; } = "floating"; // "floating" | "fixed" | "pinned" — path-addresses the copy (pinned = version subdir)
    /// <summary>
    /// For a pinned entry, this version names the subdirectory the copy lives under, so changing it
    /// moves the addressed path.
    /// </summary>
    public string Version { get; set; } = "0.0.0";
    /// <summary>
    /// This defaults to the empty string until a restore fills it in, so an entry with an empty
    /// hash should not be read as matching any computed tree hash.
    /// </summary>
    public string Hash { get; set; } = "";
    /// <summary>
    /// This is derived from Mode and is excluded from JSON, so only Mode needs to persist.
    /// </summary>
    [JsonIgnore] public bool IsPinned => string.Equals(Mode, "pinned", StringComparison.OrdinalIgnoreCase);
}

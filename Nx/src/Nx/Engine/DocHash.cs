namespace Nx.Engine;

/// <summary>
/// Cheap stable doc hashing for the docs library (S3). The mirrored vendor tree is <i>produced</i> by
/// copying, so the consumer's recomputed hash over it exactly matches the source tree's — the lock's two
/// hashes agreeing is the clean / in-sync signal with no drift logic.
/// </summary>
public static class DocHash
{
    /// <summary>First 8 lowercase hex chars of the SHA-256 of a text's UTF-8 bytes — for the dep-graph hash (<c>prjDep&lt;sha8&gt;</c>).</summary>
    public static string Sha8(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..8];

    /// <summary>
    /// Stable hash of a project source or a vendored copy (S4): <paramref name="files"/> is
    /// <c>&lt;posix relative path&gt;</c> → <c>&lt;sha256 hex of the file bytes&gt;</c>; one <c>path␊hash␊</c> pair
    /// per file in ordinal path order fed to sha256, first 8 hex chars. Path INCLUDED on purpose: a rename with
    /// unchanged bytes is a content change — the vendored <c>docs/</c> path and the source path must agree, or the
    /// mirror is no longer a faithful copy.
    /// </summary>
    public static string TreeHash(IEnumerable<KeyValuePair<string, string>> files)
    {
        // Sorting the pairs with an ordinal comparer makes the hash independent of the enumeration
        // order the caller produced and of the current culture, so two machines listing the same
        // tree in different orders get the same eight chars. If two entries share a key, both
        // pairs are fed in and the result differs from a single entry with that key. An empty
        // sequence hashes the empty string, which is still a stable eight-char value.
        var sb = new System.Text.StringBuilder();
        // The newline after each path and each hash separates the fields. For example, the single
        // entry "a/b.md" with hash "ff" is fed as "a/b.md\nff\n". Without the separators, adjacent
        // keys and values could run together into the same input from different trees.
        foreach (var kv in files.OrderBy(f => f.Key, StringComparer.Ordinal)) sb.Append(kv.Key).Append('\n').Append(kv.Value).Append('\n');
        // Only 32 bits of SHA-256 are kept, so this value is a change signal and not a
        // collision-proof identity. Keys should be POSIX relative paths, because a backslash form
        // of the same path yields a different hash.
        return Sha8(sb.ToString());
    }
}

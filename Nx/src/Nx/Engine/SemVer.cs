namespace Nx.Engine;

/// <summary>The small part of semantic versioning the doc bundles need; it never throws.</summary>
public static class SemVer
{
    /// <summary>Trims, drops a leading v and any +build, pads to three numbers and keeps -pre ("v1.2" gives "1.2.0").</summary>
    public static string Normalize(string version)
    {
        var text = (version ?? "").Trim();
        if (text.StartsWith('v') || text.StartsWith('V')) text = text[1..];
        var plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];
        if (text.Length == 0) return "0.0.0";
        var dash = text.IndexOf('-');
        var core = dash >= 0 ? text[..dash] : text;
        var pre = dash >= 0 ? text[dash..] : "";
        var parts = core.Split('.').ToList();
        while (parts.Count < 3) parts.Add("0");
        return string.Join('.', parts) + pre;
    }

    /// <summary>Numeric major.minor.patch; a pre-release sorts below its release; tags compare ordinally; non-numbers count as 0.</summary>
    public static int Compare(string a, string b)
    {
        var (coreA, preA) = Split(Normalize(a));
        var (coreB, preB) = Split(Normalize(b));
        for (var i = 0; i < Math.Max(coreA.Length, coreB.Length); i++)
        {
            var x = i < coreA.Length ? coreA[i] : 0;
            var y = i < coreB.Length ? coreB[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        if (preA == preB) return 0;
        if (preA.Length == 0) return 1;
        if (preB.Length == 0) return -1;
        return Math.Sign(string.CompareOrdinal(preA, preB));
    }

    private static (int[] Core, string Pre) Split(string normalized)
    {
        var dash = normalized.IndexOf('-');
        var core = dash >= 0 ? normalized[..dash] : normalized;
        var pre = dash >= 0 ? normalized[(dash + 1)..] : "";
        return (core.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray(), pre);
    }
}

using System.Text;

namespace Nx.Engine;

/// <summary>
/// 在用户项目 AGENTS.md 维护一段由 nx sync 自动更新的 spec-kit 指针（NextUI 规范随 NextUI 迭代而更新）。
/// 幂等：内容未变则不写；区块外用户内容原样保留；终结符缺失时降级安全（在文件末拼接，孤儿 BEGIN 忽略）。
/// </summary>
public static class SpecKitPointer
{
    const string BeginPrefix = "<!-- BEGIN NEXTUI-SPEC-KIT-POINTER hash=";
    const string BeginSuffix = " (由 nx sync 自动管理，请勿手改) -->";
    const string EndMarker = "<!-- END NEXTUI-SPEC-KIT-POINTER -->";

    // 与受管包内文档 h1 标题同源的一行描述（不属于受管内容，仅生成指针列表时使用的提示）
    static readonly Dictionary<string, string> KnownDocDescriptions = new(StringComparer.Ordinal)
    {
        ["conventions/design-spec-principles.md"] = "设计原则（先读）",
        ["conventions/spec-conventions.md"] = "规格文档怎么写（格式/线框图/验收标准）",
        ["conventions/nextui-shell-alignment.md"] = "NextUI 外壳对齐契约（先满足它，别手搓）",
        ["conventions/global-ui-conventions.md"] = "全局 UI 默认约定（对齐/按钮语义/断点）",
        ["conventions/copy-conventions.md"] = "文案规范（给用户看·中性平等）",
        ["conventions/design-system-glossary.md"] = "设计系统/架构术语",
        ["conventions/spec-audit-method.md"] = "规格对抗性审计方法",
    };

    public static string BuildBody(DocBundleManifest manifest, IReadOnlyDictionary<string, string> files)
    {
        var dir = manifest.ManagedSubdir.TrimEnd('/');
        var sb = new StringBuilder();
        sb.Append("## NextUI 设计规范（spec-kit）\n\n");
        // Without an owned subdirectory, domain specs are pointed at the managed directory itself.
        sb.Append("编写页面/组件**设计规格**时，遵循 `").Append(dir).Append("/` 下的约定（NextUI 所有，随 `nx sync` 更新；你的领域规格写在 `")
          .Append(manifest.OwnedSubdir?.TrimEnd('/') ?? dir).Append("/`）：\n\n");
        foreach (var f in files.Keys.Where(k => k.StartsWith("conventions/", StringComparison.Ordinal)).OrderBy(OrderKey, StringComparer.Ordinal))
        {
            // Files missing from the description table are still listed, just without a
            // description.
            var desc = KnownDocDescriptions.TryGetValue(f, out var d) ? " — " + d : "";
            sb.Append("- `").Append(dir).Append('/').Append(f).Append('`').Append(desc).Append('\n');
        }
        sb.Append("- 模板见 `").Append(dir).Append("/templates/`。\n");
        return sb.ToString();
    }

    public static void Write(string root, DocBundleManifest manifest, IReadOnlyDictionary<string, string> files)
    {
        var body = BuildBody(manifest, files);
        var hash = DocHash.Sha8(body);
        var region = $"{BeginPrefix}{hash}{BeginSuffix}\n{body}{EndMarker}";
        var path = Path.Combine(root, "AGENTS.md");
        if (!File.Exists(path)) { File.WriteAllText(path, region + "\n"); return; }

        // 归一化到 LF 再定位/拼接，避免 CRLF 把 "\n\n" 的分节变成块内空行、下次 sync 越积越多；不跨 OS 保留 CR。
        var raw = File.ReadAllText(path).Replace("\r\n", "\n").Replace("\r", "\n");
        // The region is the first END after a BEGIN, paired with the last BEGIN before that END, so
        // an orphan BEGIN above it stays user text. With no such pair (an orphan BEGIN or a lone
        // END only) a fresh region is appended at the end of the file.
        var end = raw.IndexOf(EndMarker, Math.Max(0, raw.IndexOf(BeginPrefix, StringComparison.Ordinal)), StringComparison.Ordinal);
        var begin = end < 0 ? -1 : raw.LastIndexOf(BeginPrefix, end, StringComparison.Ordinal);
        if (begin >= 0 && end > begin)
        {
            var before = raw[..begin];
            var after = raw[(end + EndMarker.Length)..];
            var updated = before + region + after;
            // Equal text means the hash and body are unchanged, so the file is left untouched and
            // sync stays idempotent.
            if (updated != raw) File.WriteAllText(path, updated);
        }
        else
        {
            // Trailing newlines are collapsed so exactly one blank line separates user text from
            // the appended region, however many the file ended with.
            var trimmed = raw.TrimEnd('\n');
            File.WriteAllText(path, trimmed + "\n\n" + region + "\n");
        }
    }

    /// <summary>
    /// Principles sort first and spec conventions second; every other file gets a "2" prefix so it
    /// sorts after them by path.
    /// </summary>
    static string OrderKey(string rel) => rel switch
    {
        "conventions/design-spec-principles.md" => "0",
        "conventions/spec-conventions.md" => "1",
        _ => "2" + rel,
    };
}

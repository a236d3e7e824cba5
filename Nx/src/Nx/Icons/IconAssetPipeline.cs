/*
 * Finds icon names written as literal strings in Razor, C# and cshtml sources, then either writes
 * a subset manifest plus an SVG sprite of configured custom icons, or checks that every found name
 * resolves. Scan is the shared first step: it loads and normalizes the JSON config, walks the tree
 * without entering build and tool folders, and runs three generated regexes over each line. Build
 * and Verify both start from Scan and derive an in-memory custom provider manifest from the
 * config's custom icons. Build writes files to the output directory, while Verify registers that
 * provider with a catalog and turns resolver outcomes into diagnostics. Relative config and icon
 * source paths resolve against the scanned root.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Nx.Icons;

public sealed partial class IconAssetPipeline
{
    /// <summary>
    /// Used both as the sprite's file name and as the prefix of each custom icon's AssetPath
    /// fragment, e.g. "custom-icons.svg#logo", so the manifest and the written sprite stay in step.
    /// </summary>
    private const string DefaultCustomSpriteFileName = "custom-icons.svg";
    private const string DefaultCustomBaseCssClass = "sx-custom-icon";

    /// <summary>
    /// Shared by config reading and manifest writing; Web defaults give camelCase names and
    /// case-insensitive property matching, and the converter writes enums such as the renderer by
    /// name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly string[] ScanExtensions = [".razor", ".cs", ".cshtml", ".razor.cs"];

    /// <summary>
    /// Matched by folder name alone, ignoring case, so a folder with one of these names is skipped
    /// with its whole subtree at any depth.
    /// </summary>
    private static readonly HashSet<string> IgnoredDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        ".deploy",
        "bin",
        "obj",
        "node_modules",
        "TestResults"
    };

    public IconScanResult Scan(string rootDirectory, string? configPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);

        // A root that does not exist still returns a result with the loaded config and no
        // references, rather than failing.
        var fullRoot = Path.GetFullPath(rootDirectory);
        var config = LoadConfig(fullRoot, configPath);
        var references = new List<IconReference>();

        if (Directory.Exists(fullRoot))
        {
            foreach (var file in EnumerateSourceFiles(fullRoot))
            {
                ScanFile(fullRoot, file, references);
            }
        }

        // Sorting by file, then line, then name keeps output deterministic regardless of directory
        // enumeration order.
        return new IconScanResult
        {
            RootDirectory = fullRoot,
            Config = config,
            References = references
                .OrderBy(static reference => reference.SourceFile, StringComparer.OrdinalIgnoreCase)
                .ThenBy(static reference => reference.Line)
                .ThenBy(static reference => reference.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    public IconBuildResult Build(string rootDirectory, string outputDirectory, string? configPath = null)
    {
        // The root directory is validated inside Scan.
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        var scan = Scan(rootDirectory, configPath);
        var fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);

        var customManifest = CreateCustomProvider(scan.Config, scan.RootDirectory, includeSvgMarkup: false);
        // A sprite is attempted only when the config declares custom icons, and WriteCustomSprite
        // can still return null if none of their source files exist.
        var customSpritePath = customManifest.Icons.Count == 0
            ? null
            : WriteCustomSprite(scan.Config, scan.RootDirectory, fullOutput);

        // Names are de-duplicated ignoring case, so "Home" and "home" on different lines give one
        // entry. Custom icons are listed even when their source file is missing, because the
        // custom manifest is built without touching the files.
        var subset = new IconSubsetManifest
        {
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            ProviderId = scan.Config.ProviderId,
            StyleId = scan.Config.StyleId,
            AllowProAssets = scan.Config.AllowProAssets,
            Icons = scan.References
                .Select(static reference => reference.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            CustomProvider = customManifest.Icons.Count == 0
                ? null
                : new IconSubsetProviderManifest
                {
                    Id = customManifest.Id,
                    DisplayName = customManifest.DisplayName,
                    Renderer = customManifest.Renderer,
                    Icons = customManifest.Icons.Values
                        .OrderBy(static icon => icon.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(static icon => new IconSubsetDefinition
                        {
                            Name = icon.Name,
                            AssetPath = icon.AssetPath,
                            LicenseTier = icon.LicenseTier
                        })
                        .ToList()
                }
        };

        var manifestPath = Path.Combine(fullOutput, "nextui-icons.subset.json");
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(subset, JsonOptions));

        return new IconBuildResult
        {
            ManifestPath = manifestPath,
            CustomSpritePath = customSpritePath,
            IconCount = subset.Icons.Count,
            CustomIconCount = subset.CustomProvider?.Icons.Count ?? 0
        };
    }

    public IconVerifyResult Verify(string rootDirectory, string? configPath = null)
    {
        var scan = Scan(rootDirectory, configPath);
        // The custom provider is registered only when it has icons, so an empty custom set adds
        // nothing to resolution.
        var catalog = new IconAssetProviderCatalog();
        var customManifest = CreateCustomProvider(scan.Config, scan.RootDirectory, includeSvgMarkup: false);
        if (customManifest.Icons.Count > 0)
        {
            catalog.Register(customManifest);
        }

        var resolver = new IconAssetResolver(catalog, scan.Config);
        var diagnostics = new List<IconDiagnostic>();

        // Each occurrence is checked on its own, so a name used in several places can yield
        // several diagnostics; the checks run in order and each reference adds at most one.
        foreach (var reference in scan.References)
        {
            var resolved = resolver.Resolve(reference.Name);
            if (resolved.IsMissing)
            {
                diagnostics.Add(IconDiagnostic.Error("missing", reference, resolved.Diagnostic ?? "Icon could not be resolved."));
                continue;
            }

            // The Pro block is recognized only by this phrase in the diagnostic text; a message
            // without it falls through to the fallback check.
            if (resolved.Diagnostic?.Contains("requires Pro assets", StringComparison.OrdinalIgnoreCase) == true)
            {
                diagnostics.Add(IconDiagnostic.Error("pro-style-blocked", reference, resolved.Diagnostic));
                continue;
            }

            if (resolved.UsedFallback)
            {
                diagnostics.Add(IconDiagnostic.Warning("fallback", reference, resolved.Diagnostic ?? "Icon resolved through fallback provider."));
            }
        }

        // Sources are checked for every configured custom icon, whether or not any scanned file
        // references it.
        foreach (var customIcon in scan.Config.CustomIcons)
        {
            var source = ResolveUnderRoot(scan.RootDirectory, customIcon.Source);
            if (!File.Exists(source))
            {
                diagnostics.Add(new IconDiagnostic
                {
                    Severity = IconDiagnosticSeverity.Error,
                    Code = "custom-source-missing",
                    Name = customIcon.Name,
                    Message = $"Custom icon source was not found: {customIcon.Source}"
                });
            }
        }

        // Warnings do not fail verification; an empty diagnostic list counts as success.
        return new IconVerifyResult
        {
            Scan = scan,
            Diagnostics = diagnostics,
            Success = diagnostics.All(static diagnostic => diagnostic.Severity != IconDiagnosticSeverity.Error)
        };
    }

    public IconPipelineConfig LoadConfig(string rootDirectory, string? configPath = null)
    {
        var fullRoot = Path.GetFullPath(rootDirectory);
        // Without an explicit path the config is expected as nextui.icons.json in the root.
        var path = string.IsNullOrWhiteSpace(configPath)
            ? Path.Combine(fullRoot, "nextui.icons.json")
            : ResolveUnderRoot(fullRoot, configPath);

        if (!File.Exists(path))
        {
            // A missing file gives the config as constructed, without the normalization applied
            // below.
            return new IconPipelineConfig();
        }

        // A JSON document holding just null also falls back to a new config.
        var config = JsonSerializer.Deserialize<IconPipelineConfig>(File.ReadAllText(path), JsonOptions)
            ?? new IconPipelineConfig();

        // Ids are trimmed and lower-cased, and blank ones take the default; e.g. " Regular "
        // becomes "regular".
        config.ProviderId = NormalizeId(config.ProviderId, "fontawesome");
        config.StyleId = NormalizeId(config.StyleId, "regular");
        config.FallbackProviderId = NormalizeId(config.FallbackProviderId, "fontawesome");
        config.CustomProviderId = NormalizeId(config.CustomProviderId, "custom");
        config.CustomProviderDisplayName = string.IsNullOrWhiteSpace(config.CustomProviderDisplayName)
            ? "Custom Icons"
            : config.CustomProviderDisplayName.Trim();
        // Entries with a blank name or source are dropped, and duplicates after name normalization
        // are removed ignoring case, keeping the first; e.g. "brand:Logo" then "logo" leaves only
        // "Logo". This also keeps the later case-insensitive ToDictionary from seeing duplicate
        // keys.
        config.CustomIcons = config.CustomIcons
            .Where(static icon => !string.IsNullOrWhiteSpace(icon.Name) && !string.IsNullOrWhiteSpace(icon.Source))
            .Select(static icon => new IconPipelineCustomIcon
            {
                Name = NormalizeCustomIconName(icon.Name),
                Source = icon.Source.Trim(),
                LicenseTier = icon.LicenseTier
            })
            .DistinctBy(static icon => icon.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return config;
    }

    /// <summary>
    /// Walks directories with an explicit stack rather than recursion and yields files lazily. A
    /// directory that fails to enumerate with an IO or access error is skipped, not reported.
    /// </summary>
    private IEnumerable<string> EnumerateSourceFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            IEnumerable<string> childDirectories;
            IEnumerable<string> childFiles;

            try
            {
                childDirectories = Directory.EnumerateDirectories(directory);
                childFiles = Directory.EnumerateFiles(directory);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var childDirectory in childDirectories)
            {
                if (!IgnoredDirectories.Contains(Path.GetFileName(childDirectory)))
                {
                    pending.Push(childDirectory);
                }
            }

            foreach (var childFile in childFiles)
            {
                // Only the final extension is compared, ignoring case.
                if (ScanExtensions.Contains(Path.GetExtension(childFile), StringComparer.OrdinalIgnoreCase))
                {
                    yield return childFile;
                }
            }
        }
    }

    /// <summary>
    /// Lines are streamed with 1-based numbers, so a name must sit on one line to be found. All
    /// three patterns run on every line and their matches accumulate without de-duplication here.
    /// </summary>
    private static void ScanFile(string root, string file, List<IconReference> references)
    {
        var lineNumber = 0;
        foreach (var line in File.ReadLines(file))
        {
            lineNumber++;
            AddMatches(AttributeIconRegex(), root, file, line, lineNumber, references);
            AddMatches(RenderTreeAttributeIconRegex(), root, file, line, lineNumber, references);
            AddMatches(RenderTreeIconRegex(), root, file, line, lineNumber, references);
        }
    }

    private static void AddMatches(
        Regex regex,
        string root,
        string file,
        string line,
        int lineNumber,
        List<IconReference> references)
    {
        foreach (Match match in regex.Matches(line))
        {
            var name = match.Groups["name"].Value.Trim();
            if (!IsStaticIconName(name))
            {
                continue;
            }

            references.Add(new IconReference
            {
                Name = name,
                SourceFile = Path.GetRelativePath(root, file),
                Line = lineNumber
            });
        }
    }

    private static bool IsStaticIconName(string value)
    {
        return value.Length is > 0 and <= 128
            && !value.Contains('@')
            && !value.Contains('{')
            && !value.Contains('}')
            && !value.Contains(' ')
            && value.Any(char.IsLetter);
    }

    /// <summary>
    /// Each configured icon maps to a fragment of the sprite named by its icon name. SVG markup is
    /// read only when requested and the source exists; both callers here pass false.
    /// </summary>
    private static SxIconProviderManifest CreateCustomProvider(
        IconPipelineConfig config,
        string rootDirectory,
        bool includeSvgMarkup)
    {
        var icons = config.CustomIcons.ToDictionary(
            static icon => icon.Name,
            icon =>
            {
                var assetPath = $"{DefaultCustomSpriteFileName}#{icon.Name}";
                var source = ResolveUnderRoot(rootDirectory, icon.Source);
                return new SxIconDefinition
                {
                    Name = icon.Name,
                    AssetPath = assetPath,
                    SvgMarkup = includeSvgMarkup && File.Exists(source) ? File.ReadAllText(source) : null,
                    LicenseTier = icon.LicenseTier
                };
            },
            StringComparer.OrdinalIgnoreCase);

        // The provider exposes a single "regular" style with the Custom tier and does not accept
        // names outside its dictionary.
        return new SxIconProviderManifest
        {
            Id = config.CustomProviderId,
            DisplayName = config.CustomProviderDisplayName,
            Renderer = SxIconRenderer.SvgSprite,
            BaseCssClass = DefaultCustomBaseCssClass,
            AllowsUnknownIcons = false,
            DefaultStyleId = "regular",
            Styles =
            [
                new SxIconStyleManifest
                {
                    Id = "regular",
                    DisplayName = "Regular",
                    LicenseTier = SxIconLicenseTier.Custom
                }
            ],
            Icons = icons
        };
    }

    /// <summary>
    /// Each existing source is parsed as XML and its child nodes are moved into a symbol whose id
    /// is the icon name; only viewBox is carried over from the source root. Missing sources are
    /// skipped here, and Verify reports them; malformed XML raises an exception from the parse.
    /// </summary>
    private static string? WriteCustomSprite(IconPipelineConfig config, string rootDirectory, string outputDirectory)
    {
        XNamespace svg = "http://www.w3.org/2000/svg";
        var document = new XElement(
            svg + "svg",
            new XAttribute("xmlns", svg.NamespaceName),
            new XAttribute("style", "display:none"));

        foreach (var customIcon in config.CustomIcons)
        {
            var source = ResolveUnderRoot(rootDirectory, customIcon.Source);
            if (!File.Exists(source))
            {
                continue;
            }

            var raw = File.ReadAllText(source);
            // Whitespace is preserved so text nodes inside the source are copied as written.
            var parsed = XElement.Parse(raw, LoadOptions.PreserveWhitespace);

            var symbol = new XElement(
                svg + "symbol",
                new XAttribute("id", customIcon.Name));

            var viewBox = parsed.Attribute("viewBox")?.Value;
            if (!string.IsNullOrWhiteSpace(viewBox))
            {
                symbol.SetAttributeValue("viewBox", viewBox);
            }

            foreach (var node in parsed.Nodes())
            {
                symbol.Add(node);
            }

            document.Add(symbol);
        }

        // When no source file existed, no sprite is written and null is returned.
        if (!document.Elements().Any())
        {
            return null;
        }

        var path = Path.Combine(outputDirectory, DefaultCustomSpriteFileName);
        new XDocument(document).Save(path);
        return path;
    }

    private static string NormalizeId(string? value, string fallback)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Drops any prefix up to the first colon, e.g. "brand:logo" becomes "logo" and ":x" becomes
    /// "x"; "logo:" stays as is because nothing follows the colon.
    /// </summary>
    private static string NormalizeCustomIconName(string value)
    {
        var trimmed = value.Trim();
        var separator = trimmed.IndexOf(':');
        return separator >= 0 && separator < trimmed.Length - 1
            ? trimmed[(separator + 1)..]
            : trimmed;
    }

    /// <summary>
    /// Rooted paths are returned unchanged; relative ones are combined with the root and made
    /// absolute, e.g. root "/repo" and "icons/a.svg" give "/repo/icons/a.svg". A path such as
    /// "../x" can resolve outside the root.
    /// </summary>
    private static string ResolveUnderRoot(string rootDirectory, string path)
    {
        return Path.IsPathRooted(path)
            ? path
            : Path.GetFullPath(Path.Combine(rootDirectory, path));
    }

    /// <summary>
    /// Matches attribute or property assignments such as Icon="house" in markup or initializers;
    /// the name is everything between the quotes.
    /// </summary>
    [GeneratedRegex(@"(?:\b(?:Name|Icon|IconStart|IconEnd|ExpandIcon|CollapseIcon)\s*=\s*""(?<name>[^""]+)"")")]
    private static partial Regex AttributeIconRegex();

    /// <summary>
    /// Matches render-tree calls such as AddAttribute(3, "Icon", "house"), where the attribute name
    /// is one of the listed icon parameters.
    /// </summary>
    [GeneratedRegex(@"AddAttribute\([^,]+,\s*""(?:Name|Icon|IconStart|IconEnd|ExpandIcon|CollapseIcon)""\s*,\s*""(?<name>[^""]+)""")]
    private static partial Regex RenderTreeAttributeIconRegex();

    /// <summary>
    /// Matches any Add( call whose second argument is a string literal; IsStaticIconName is the
    /// only filter applied to what it captures.
    /// </summary>
    [GeneratedRegex(@"Add\([^,]+,\s*""(?<name>[^""]+)""")]
    private static partial Regex RenderTreeIconRegex();
}

/*
 * Tests the nx icons subcommands through the CLI and IconAssetResolver directly. IconsApp builds
 * one project whose config, Razor markup and C# builder calls mix aliases, provider-prefixed
 * names, a custom icon and unknown names, plus values the scan must skip. scan, build and verify
 * run against that project and assert counts, JSON output, the sprite and each diagnostic line.
 * The theory isolates the paid-style rule. The last test registers a custom provider in a catalog
 * and calls Resolve without the CLI.
 */
using System.Text.Json;
using Nx.Icons;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

public class IconTests
{
    private static string IconsApp()
    {
        var root = TempDir();
        // The scan output keeps custom icons logo and ghost only. So "custom:logo" is stored
        // without its prefix, and "Logo", differing only in case, does not add a third entry.
        // ghost's source file is never written, which drives the custom-source-missing error in
        // verify.
        Write(root, "nextui.icons.json", """
            { "providerId": "fontawesome", "styleId": "regular", "fallbackProviderId": "lucide",
              "customProviderDisplayName": "Brand Icons",
              "customIcons": [
                { "name": "custom:logo", "source": "assets/icons/logo.svg", "licenseTier": "Custom" },
                { "name": "Logo", "source": "assets/icons/dup.svg" },
                { "name": "ghost", "source": "assets/icons/missing.svg" } ] }
            """);
        Write(root, "Pages/Home.razor", """
            @page "/"
            <SxIcon Name="action.add" />
            <SxButton Icon="house" IconEnd="navigation.forward">Go</SxButton>
            <SxIcon Name="fontawesome:github" />
            <SxIcon Name="triangle-alert" />
            <SxIcon Name="custom:logo" />
            <SxIcon Name="does-not-exist" />
            <SxIcon Name="@dynamicIcon" /> <SxIcon Name="24" />
            """);
        // Icon-like attribute names in builder calls are counted too. Each call sits on its own
        // line, so lucide:menu is reported at :2.
        Write(root, "Components/Toolbar.razor.cs", "builder.AddAttribute(1, \"Icon\", \"status.warning\");\nbuilder.AddAttribute(2, \"CollapseIcon\", \"lucide:menu\");\n");
        // The width attribute here must be dropped from the sprite symbol while viewBox is kept.
        Write(root, "assets/icons/logo.svg", "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" width=\"24\"><circle cx=\"12\" cy=\"12\" r=\"10\"/></svg>");
        // Files under bin/ are not scanned, so never-seen adds nothing to the count.
        Write(root, "bin/Skip.razor", "<SxIcon Name=\"never-seen\" />");
        return root;
    }

    [Fact]
    public void Scan_counts_references_and_writes_them_with_output()
    {
        var root = IconsApp();
        var result = Run(root, "icons", "scan", "--output", "scan/out.json");
        Assert.True(result.Has("图标引用: 9 处，9 个唯一名称") && result.Has("自定义图标: 2 个"), result.Output);
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "scan/out.json")));
        var references = json.RootElement.GetProperty("references");
        Assert.Equal(9, references.GetArrayLength());
        // The first reference is expected from the Components file, ahead of Pages/Home.razor.
        Assert.Equal("Components/Toolbar.razor.cs", references[0].GetProperty("sourceFile").GetString());
        var custom = json.RootElement.GetProperty("config").GetProperty("customIcons");
        Assert.Equal(["logo", "ghost"], custom.EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        // Without --output, the summary prints provider and style as "provider / style".
        Assert.Contains("fontawesome / regular", Run(root, "icons", "scan").Output);
    }

    [Fact]
    public void Build_writes_the_subset_manifest_and_the_custom_sprite()
    {
        var root = IconsApp();
        var result = Run(root, "icons", "build");
        Assert.True(result.Has("图标引用 9 个，自定义图标 2 个"), result.Output);
        var manifest = File.ReadAllText(Path.Combine(root, "artifacts/icons/nextui-icons.subset.json"));
        Assert.Contains("\"renderer\": \"SvgSprite\"", manifest);
        // ghost still gets a sprite fragment in the manifest even though its source is missing.
        Assert.Contains("custom-icons.svg#ghost", manifest);
        var sprite = File.ReadAllText(Path.Combine(root, "artifacts/icons/custom-icons.svg"));
        Assert.Contains("<symbol id=\"logo\" viewBox=\"0 0 24 24\">", sprite);
        Assert.DoesNotContain("width", sprite);
    }

    [Fact]
    public void Verify_reports_missing_fallback_and_custom_source_and_fails()
    {
        var result = Run(IconsApp(), "icons", "verify");
        // Missing icons and the missing custom source are errors, so the exit code is 1. Fallback
        // uses are reported only as warnings.
        Assert.Equal(1, result.ExitCode);
        Assert.True(result.Has("Warning fallback: lucide:menu Components/Toolbar.razor.cs:2 - Icon style 'regular' is not supported by 'lucide'."), result.Output);
        Assert.True(result.Has("Error missing: fontawesome:github Pages/Home.razor:4 - Icon 'github' is not available in style 'regular' for 'fontawesome'."));
        Assert.True(result.Has("Warning fallback: triangle-alert Pages/Home.razor:5"));
        Assert.True(result.Has("Error missing: does-not-exist Pages/Home.razor:7"));
        Assert.True(result.Has("Error custom-source-missing: ghost - Custom icon source was not found: assets/icons/missing.svg"));
        Assert.Contains("Icon verification failed.", result.Error);
        // An empty project has nothing to check and passes.
        Assert.Contains("图标验证通过", Run(TempDir(), "icons", "verify").Output);
    }

    /// <summary>
    /// The "light" style needs Pro assets. Naming a fallback provider does not lift the block; only
    /// allowProAssets does. Both references are blocked, so the split yields 3 parts, that is 2
    /// occurrences.
    /// </summary>
    [Theory]
    [InlineData("{ \"providerId\": \"fontawesome\", \"styleId\": \"light\" }", 1)]
    [InlineData("{ \"providerId\": \"fontawesome\", \"styleId\": \"light\", \"fallbackProviderId\": \"lucide\" }", 1)]
    [InlineData("{ \"providerId\": \"fontawesome\", \"styleId\": \"light\", \"allowProAssets\": true }", 0)]
    public void Pro_styles_stay_blocked_unless_allowed(string config, int exitCode)
    {
        var root = TempDir();
        Write(root, "nextui.icons.json", config);
        Write(root, "Pages/Home.razor", "<SxIcon Name=\"house\" /> <SxIcon Name=\"action.save\" />");
        var result = Run(root, "icons", "verify");
        Assert.Equal(exitCode, result.ExitCode);
        Assert.Equal(exitCode == 1 ? 2 : 0, result.Text.Split("pro-style-blocked").Length - 1);
        if (exitCode == 1) Assert.True(result.Has("requires Pro assets."), result.Output);
    }

    [Fact]
    public void Resolver_applies_aliases_provider_prefixes_custom_names_and_fallbacks()
    {
        // AllowsUnknownIcons = false means names outside Icons, such as custom:nothing, resolve as
        // missing. The dictionary ignores case when matching names.
        var catalog = new IconAssetProviderCatalog();
        catalog.Register(new SxIconProviderManifest
        {
            Id = "custom", Renderer = SxIconRenderer.SvgSprite, AllowsUnknownIcons = false, DefaultStyleId = "regular",
            Styles = [new SxIconStyleManifest { Id = "regular", LicenseTier = SxIconLicenseTier.Custom }],
            Icons = new Dictionary<string, SxIconDefinition>(StringComparer.OrdinalIgnoreCase) { ["logo"] = new() { Name = "logo" } }
        });
        var resolver = new IconAssetResolver(catalog, new IconPipelineConfig { FallbackProviderId = "lucide" });

        // With no ProviderId set, the primary provider is fontawesome. The alias maps to a
        // provider-specific name without touching the fallback.
        var alias = resolver.Resolve("status.warning");
        Assert.Equal(("fontawesome", "triangle-exclamation", false), (alias.ProviderId, alias.Name, alias.UsedFallback));
        var prefixed = resolver.Resolve("lucide:menu");
        Assert.Equal(("lucide", "menu", false), (prefixed.ProviderId, prefixed.Name, prefixed.IsMissing));
        var custom = resolver.Resolve("custom:logo");
        Assert.Equal(("custom", false), (custom.ProviderId, custom.IsMissing));
        // The name is unknown to the primary provider, so it resolves through the configured
        // fallback. With no fallback, the same name is missing.
        var fallback = resolver.Resolve("triangle-alert");
        Assert.True(fallback.UsedFallback && fallback.ProviderId == "lucide");
        Assert.True(resolver.Resolve("custom:nothing").IsMissing);
        Assert.True(new IconAssetResolver(catalog, new IconPipelineConfig()).Resolve("triangle-alert").IsMissing);
    }
}

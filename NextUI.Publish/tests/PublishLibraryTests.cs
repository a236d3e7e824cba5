/*
 * xUnit tests that drive the publish library through its public APIs on the real file system. Each
 * test makes its own temp folder, writes its inputs there and checks both the returned objects and
 * the files written. Helpers build the template profile and a request around it, so receipt paths
 * and app keys match across tests. The assertions pin down behaviour that a change could break
 * without an error: case-insensitive platform keys, the legacy identity field, receipt locations,
 * Gateway manifest order, flags and hashes, and dry-run output.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NextUI.Publish.Execution;
using NextUI.Publish.Gateway;
using NextUI.Publish.Model;
using NextUI.Publish.Profile;
using NextUI.Publish.Store;
using NextUI.Publish.Templates;

namespace NextUI.Publish.Tests;

public class PublishLibraryTests
{
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix, so tests that run in parallel never share
    /// files.
    /// </summary>
    private static string TempRoot() => Directory.CreateTempSubdirectory("nextui-publish-tests-").FullName;

    /// <summary>
    /// The profile is written and then loaded again, so the tests see what the loader reads back,
    /// not what the writer held in memory.
    /// </summary>
    private static AppPublishProfile Template(string root)
    {
        new AppPublishTemplateWriter().WriteTemplate(root, "profiles/notes.publish.json", "notes", "Notes", "Notes/Notes.csproj");
        return new AppPublishService().LoadProfile(root, "profiles/notes.publish.json");
    }

    private static AppPublishRequest Request(string root, AppPublishProfile profile, AppPlatform platform, PublishDestinationKind destination,
        string? outputDirectory = null) => new()
    {
        RepositoryRoot = root,
        ProjectPath = "Notes/Notes.csproj",
        ProfilePath = "profiles/notes.publish.json",
        Profile = profile,
        Platform = platform,
        Destination = destination,
        OutputDirectory = outputDirectory
    };

    /// <summary>
    /// Always writes p.json, so a second call in the same test replaces the first; the relative
    /// name is resolved against root by the loader.
    /// </summary>
    private static string WriteProfile(string root, string json)
    {
        File.WriteAllText(Path.Combine(root, "p.json"), json);
        return "p.json";
    }

    [Fact]
    public void Template_writes_a_profile_that_loads_back_with_case_insensitive_platforms()
    {
        var root = TempRoot();
        var profile = Template(root);
        var json = File.ReadAllText(Path.Combine(root, "profiles/notes.publish.json"));
        Assert.Contains("\"schema\": \"nextui.publish/app/v1\"", json);
        Assert.Equal("notes", profile.AppKey);
        Assert.Equal(("com.example.notes", "com.example.notes", "notes.nativeclients"), (profile.Identity.AndroidApplicationId, profile.Identity.MacCatalystBundleId, profile.Identity.OidcClientId));
        Assert.Equal("pkg", profile.GetPlatformProfile(AppPlatform.MacCatalyst).StoreFormat);
        // "IOS" finds the "ios" entry only because loading populates the model's case-insensitive
        // dictionary.
        Assert.True(profile.Build.Platforms.ContainsKey("IOS"));
        Assert.True(profile.Build.Platforms["windows"].StoreProperties.ContainsKey("windowspackagetype"));
        Assert.Equal("nextui.appstoreconnect.privatekey", profile.Stores.Apple.PrivateKey?.KeychainService);

        // An absolute profile path is accepted too, because ExpandPath keeps an absolute path as
        // it is.
        var again = new AppPublishService().LoadProfile(root, Path.Combine(root, "profiles/notes.publish.json"));
        new AppPublishTemplateWriter().WriteTemplate(root, "profiles/notes.publish.json", "notes", "Notes", "Notes/Notes.csproj");
        // Writing the template again over an existing profile produces a new ApplicationIdGuid.
        Assert.NotEqual(again.Identity.ApplicationIdGuid, new AppPublishService().LoadProfile(root, "profiles/notes.publish.json").Identity.ApplicationIdGuid);
    }

    [Fact]
    public void Loader_accepts_mixed_case_keys_legacy_ids_comments_and_rejects_missing_or_null_files()
    {
        var root = TempRoot();
        // Comments, trailing commas and the mixed-case "iOS" key must all load, and
        // syncApplicationId on its own becomes AppKey.
        var mixed = AppPublishProfileLoader.Load(root, WriteProfile(root, """
            { // comment
              "identity": { "syncApplicationId": "legacy" },
              "build": { "platforms": { "iOS": { "storeFormat": "ipa", }, }, },
            }
            """));
        Assert.Equal("ipa", mixed.GetPlatformProfile(AppPlatform.Ios).StoreFormat);
        Assert.Equal("legacy", mixed.AppKey);

        // When both keys are present, appKey wins over syncApplicationId.
        var both = AppPublishProfileLoader.Load(root, WriteProfile(root, """{ "identity": { "syncApplicationId": "legacy", "appKey": "modern" } }"""));
        Assert.Equal("modern", both.AppKey);
        Assert.Throws<FileNotFoundException>(() => AppPublishProfileLoader.Load(root, "missing.json"));
        // A file holding just null deserializes to null, which Load turns into
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => AppPublishProfileLoader.Load(root, WriteProfile(root, "null")));
    }

    [Fact]
    public void Receipts_are_saved_per_output_root_and_load_back()
    {
        var root = TempRoot();
        var profile = Template(root);
        var store = new StoreReceiptStore();
        var request = Request(root, profile, AppPlatform.Android, PublishDestinationKind.Store);
        // With no OutputDirectory the receipt sits in
        // <build.outputRoot>/<appKey>/<platform>/<destination>, and nothing is there before the
        // first save.
        Assert.Equal(Path.Combine(root, "artifacts/apps/notes/android/store/.nextui.upload-receipt.json"), store.GetReceiptPath(request));
        Assert.Null(store.TryLoad(request));

        var receipt = new StoreUploadReceipt("google-play", "android", "com.example.notes", "a.aab", null, "1.0.0", "3", DateTimeOffset.UtcNow);
        store.Save(request, receipt);
        Assert.Equal(receipt, store.TryLoad(request));
        Assert.Contains("\"ApplicationIdentifier\"", File.ReadAllText(store.GetReceiptPath(request)));

        // A file holding null reads as no receipt, but malformed JSON throws JsonException instead
        // of returning null.
        File.WriteAllText(store.GetReceiptPath(request), "null");
        Assert.Null(store.TryLoad(request));
        File.WriteAllText(store.GetReceiptPath(request), "{ broken");
        Assert.ThrowsAny<JsonException>(() => store.TryLoad(request));
        // A relative OutputDirectory is resolved against root and replaces the whole computed
        // folder.
        Assert.Equal(Path.Combine(root, "out/x/.nextui.upload-receipt.json"), store.GetReceiptPath(Request(root, profile, AppPlatform.Android, PublishDestinationKind.Store, outputDirectory: "out/x")));
    }

    [Fact]
    public void Gateway_manifest_lists_artifacts_in_order_with_hashes_and_urls()
    {
        var root = TempRoot();
        // The list has nine files, but only seven are expected in the manifest: readme.txt and the
        // file under other/x must be left out.
        var files = new[]
        {
            "linux/linux-x64/nextui-gateway_1.0.0_amd64.deb", "linux/linux-x64/nextui-gateway-1.0.0-1.x86_64.rpm", "linux/linux-x64/NextUI-Gateway-linux-x64.tar.gz",
            "linux/linux-x64/readme.txt", "windows/win-x64/NextUI-Gateway-windows-x64.msix", "windows/win-x64/Install-NextUI-Gateway-windows.ps1",
            "windows/win-x64/NextUI-Gateway-windows.cer", "macos/osx-arm64/NextUI-Gateway-macos-arm64.zip", "other/x/NextUI-Gateway-linux-x.tar.gz"
        };
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, "artifacts/gateway", file))!);
            File.WriteAllText(Path.Combine(root, "artifacts/gateway", file), file);
        }

        var manifest = GatewayProductReleaseManifestWriter.Write(new GatewayProductReleaseManifestRequest { RepositoryRoot = root, BaseUrl = "https://dl.example.invalid/gw/" });
        // Order is macOS, then Windows, then Linux, and within Windows the package comes before
        // the script and the certificate.
        Assert.Equal(["zip", "msix", "install-script", "certificate", "tar.gz", "deb", "rpm"], manifest.Artifacts.Select(a => a.Kind));
        Assert.Equal([true, true, false, false, true, true, true], manifest.Artifacts.Select(a => a.Primary));
        var deb = manifest.Artifacts.Single(a => a.Kind == "deb");
        // The URL is BaseUrl followed by the relative path with forward slashes; the deb built for
        // linux-x64 reports architecture "x64".
        Assert.Equal(("x64", "https://dl.example.invalid/gw/linux/linux-x64/nextui-gateway_1.0.0_amd64.deb"), (deb.Architecture, deb.Url));
        // Sha256 is the lower-case hex SHA-256 of the file's bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "artifacts/gateway", deb.RelativePath)))), deb.Sha256);
        var written = File.ReadAllText(GatewayProductReleaseManifestWriter.ResolveManifestPath(root, "artifacts/gateway"));
        Assert.Contains("\"relativePath\"", written);
    }

    [Fact]
    public void Gateway_dry_run_writes_nothing_and_blank_values_throw()
    {
        var root = TempRoot();
        var reporter = new RecordingReporter();
        // Version is trimmed, an empty root gives no artifacts, and a dry run reports exactly one
        // line and writes no file.
        var manifest = GatewayProductReleaseManifestWriter.Write(new GatewayProductReleaseManifestRequest { RepositoryRoot = root, Version = " 2.0.0 ", DryRun = true }, reporter);
        Assert.Equal("2.0.0", manifest.Version);
        Assert.Empty(manifest.Artifacts);
        var path = GatewayProductReleaseManifestWriter.ResolveManifestPath(root, "artifacts/gateway");
        Assert.Equal([$"Dry run: write Gateway release manifest {path}."], reporter.Lines);
        Assert.False(File.Exists(path));

        // A whitespace-only Channel counts as missing; the message ends with ArgumentException's
        // parameter-name suffix.
        var channel = Assert.Throws<ArgumentException>(() => GatewayProductReleaseManifestWriter.Build(new GatewayProductReleaseManifestRequest { RepositoryRoot = root, Channel = " " }));
        Assert.Equal("Channel is required. (Parameter 'Channel')", channel.Message);
        Assert.Throws<ArgumentException>(() => GatewayProductReleaseManifestWriter.Build(new GatewayProductReleaseManifestRequest { RepositoryRoot = root, Version = "" }));
    }

    /// <summary>
    /// All three levels go into one list, so a test can check the exact text and order of every
    /// reported line.
    /// </summary>
    private sealed class RecordingReporter : IPublishReporter
    {
        public List<string> Lines { get; } = [];
        public void Info(string message) => Lines.Add(message);
        public void Warn(string message) => Lines.Add(message);
        public void Error(string message) => Lines.Add(message);
    }
}

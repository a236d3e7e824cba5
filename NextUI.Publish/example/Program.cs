// Runs each public job of NextUI.Publish on input it makes in a fresh temp folder and prints the results.
using NextUI.Publish;
using NextUI.Publish.Execution;
using NextUI.Publish.Gateway;
using NextUI.Publish.Model;
using NextUI.Publish.Store;
using NextUI.Publish.Templates;

// Each run writes into a new, uniquely named temp folder, so nothing from an earlier run is read
// back.
var root = Directory.CreateTempSubdirectory("nextui-publish-example-").FullName;
Console.WriteLine($"Working folder: {root}");

// 1. Write a starter profile and load it back.
const string profilePath = "profiles/notes.publish.json";
new AppPublishTemplateWriter().WriteTemplate(root, profilePath, "notes", "Notes", "Notes/Notes.csproj");
Console.WriteLine($"Profile written: {Path.Combine(root, profilePath)}");
var profile = new AppPublishService().LoadProfile(root, profilePath);
Console.WriteLine($"Loaded appKey: {profile.AppKey}");
// GetPlatformProfile throws for any platform missing from build.platforms, so this loop stops at
// the first platform the template leaves out.
foreach (var platform in Enum.GetValues<AppPlatform>())
{
    Console.WriteLine($"  {AppPlatformParser.ToConfigKey(platform),-12} store format: {profile.GetPlatformProfile(platform).StoreFormat}");
}

// 2. Save a store-upload receipt and load it again.
var request = new AppPublishRequest
{
    RepositoryRoot = root,
    ProjectPath = "Notes/Notes.csproj",
    ProfilePath = profilePath,
    Profile = profile,
    Platform = AppPlatform.Android,
    Destination = PublishDestinationKind.Store
};
var receipts = new StoreReceiptStore();
var receipt = new StoreUploadReceipt("google-play", "android", "com.example.notes", "notes.aab", "release-42", "1.0.0", "7", DateTimeOffset.UtcNow);
receipts.Save(request, receipt);
Console.WriteLine($"Receipt: {receipts.GetReceiptPath(request)}");
Console.WriteLine($"Reloaded equal: {receipts.TryLoad(request) == receipt}");

// 3. A Gateway release manifest over a small artifacts folder.
void Artifact(string relativePath, string content)
{
    // This folder is the request's default OutputRoot, which is why the request below leaves
    // OutputRoot unset.
    var path = Path.Combine(root, "artifacts/gateway", relativePath);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, content);
}
Artifact("linux/linux-x64/nextui-gateway_1.0.0_amd64.deb", "deb");
Artifact("linux/linux-x64/NextUI-Gateway-linux-x64.tar.gz", "tar");
Artifact("windows/win-x64/NextUI-Gateway-windows-x64.msix", "msix");
Artifact("macos/osx-arm64/NextUI-Gateway-macos-arm64.zip", "zip");
var manifest = GatewayProductReleaseManifestWriter.Write(new GatewayProductReleaseManifestRequest
{
    RepositoryRoot = root,
    Version = "1.0.0",
    Channel = "stable",
    BaseUrl = "https://downloads.example.invalid/gateway/"
});
Console.WriteLine($"Manifest: {GatewayProductReleaseManifestWriter.ResolveManifestPath(root, "artifacts/gateway")}");
// Expected order: the macOS zip, the Windows msix, then the Linux tar.gz before the deb, since
// both share linux-x64 and tar.gz ranks first.
foreach (var artifact in manifest.Artifacts)
{
    Console.WriteLine($"  {artifact.Platform} {artifact.RuntimeIdentifier} {artifact.Kind} {artifact.FileName} {artifact.Sha256}");
}

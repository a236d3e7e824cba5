/*
 * Object model for a JSON publish profile. The root AppPublishProfile groups nested sections for
 * app, identity, versioning, build, stores, cloud storage, signing, assets and execution, each
 * bound to a camelCase key. Every section, list and dictionary has an initializer, so a section
 * left out of the JSON is still a non-null object holding defaults. Secrets are held as
 * SecretValueReference locations, not values. Two obsolete properties keep older keys readable:
 * app.id and identity.syncApplicationId.
 */
using System.Text.Json.Serialization;

namespace NextUI.Publish.Model;

public sealed class AppPublishProfile
{
    /// <summary>
    /// Default value for a newly created profile; a schema key read from JSON replaces it, and
    /// nothing here checks the value.
    /// </summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "nextui.publish/app/v1";

    [JsonPropertyName("app")]
    public AppPublishApp App { get; set; } = new();

    [JsonPropertyName("identity")]
    public AppPublishIdentity Identity { get; set; } = new();

    [JsonPropertyName("versioning")]
    public AppPublishVersioning Versioning { get; set; } = new();

    [JsonPropertyName("build")]
    public AppPublishBuild Build { get; set; } = new();

    [JsonPropertyName("stores")]
    public AppPublishStores Stores { get; set; } = new();

    [JsonPropertyName("cloudStorage")]
    public AppPublishCloudStorage CloudStorage { get; set; } = new();

    [JsonPropertyName("signing")]
    public AppPublishSigning Signing { get; set; } = new();

    [JsonPropertyName("assets")]
    public AppPublishAssets Assets { get; set; } = new();

    [JsonPropertyName("execution")]
    public AppPublishExecution Execution { get; set; } = new();

    /// <summary>
    /// Reads through to Identity.AppKey on every access, so it reflects later changes to Identity.
    /// JsonIgnore keeps it from being written as a second copy of the key.
    /// </summary>
    [JsonIgnore]
    public string AppKey => Identity.AppKey;

    /// <summary>
    /// Maps the enum to its configuration key, then looks that key up in Build.Platforms.
    /// </summary>
    public AppPlatformBuildProfile GetPlatformProfile(AppPlatform platform)
    {
        var key = AppPlatformParser.ToConfigKey(platform);

        if (Build.Platforms.TryGetValue(key, out var profile))
        {
            return profile;
        }

        // A platform missing from the profile fails here rather than returning null, and the
        // message names the key that was looked up.
        throw new InvalidOperationException($"No build profile configured for platform '{key}'.");
    }
}

public sealed class AppPublishApp
{
    [JsonPropertyName("sharedProject")]
    public string? SharedProject { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("project")]
    public string Project { get; set; } = "";

    /// <summary>
    /// Used when the JSON gives no defaultConfiguration.
    /// </summary>
    [JsonPropertyName("defaultConfiguration")]
    public string DefaultConfiguration { get; set; } = "Release";

    /// <summary>
    /// Still read from the app.id key, and omitted on write while null. Nothing in this class
    /// copies it into identity.appKey.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Obsolete("app.id is deprecated. Use identity.appKey instead.")]
    public string? LegacyId { get; set; }
}

public sealed class AppPublishIdentity
{
    /// <summary>
    /// Accepts the older syncApplicationId key on read only. The getter always returns null, and
    /// WhenWritingNull then leaves the key out whenever the profile is written.
    /// </summary>
    [JsonPropertyName("syncApplicationId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Obsolete("syncApplicationId is deprecated. Use appKey instead.")]
    public string? LegacySyncApplicationId
    {
        get => null;
        set
        {
            // The legacy value is copied only when AppKey is blank at that moment. In either key
            // order, a non-blank appKey wins: if it comes first, it blocks this copy, and if it
            // comes later, it overwrites the copied value.
            if (string.IsNullOrWhiteSpace(AppKey) && !string.IsNullOrWhiteSpace(value))
            {
                AppKey = value;
            }
        }
    }

    [JsonPropertyName("appKey")]
    public string AppKey { get; set; } = "";

    [JsonPropertyName("bundleName")]
    public string BundleName { get; set; } = "";

    [JsonPropertyName("androidApplicationId")]
    public string AndroidApplicationId { get; set; } = "";

    [JsonPropertyName("iosBundleId")]
    public string IosBundleId { get; set; } = "";

    [JsonPropertyName("macCatalystBundleId")]
    public string MacCatalystBundleId { get; set; } = "";

    [JsonPropertyName("windowsPackageIdentityName")]
    public string WindowsPackageIdentityName { get; set; } = "";

    [JsonPropertyName("windowsPublisher")]
    public string WindowsPublisher { get; set; } = "";

    [JsonPropertyName("windowsPhoneProductId")]
    public string WindowsPhoneProductId { get; set; } = "";

    [JsonPropertyName("applicationIdGuid")]
    public string ApplicationIdGuid { get; set; } = "";

    [JsonPropertyName("oidcClientId")]
    public string OidcClientId { get; set; } = "";
}

public sealed class AppPublishBuild
{
    [JsonPropertyName("outputRoot")]
    public string OutputRoot { get; set; } = "artifacts/apps";

    /// <summary>
    /// Keyed by the configuration key that GetPlatformProfile builds from AppPlatform. The
    /// dictionary created by this initializer ignores case, so "iOS" and "ios" find the same entry.
    /// </summary>
    [JsonPropertyName("platforms")]
    public Dictionary<string, AppPlatformBuildProfile> Platforms { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Build settings for one platform. Most settings come as store, device and simulator variants of
/// the same field, with a common property map alongside. Every configuration, runtime identifier
/// and format is nullable, while architecture lists and property maps default to empty, so callers
/// can enumerate those without a null check.
/// </summary>
public sealed class AppPlatformBuildProfile
{
    [JsonPropertyName("targetFramework")]
    public string TargetFramework { get; set; } = "";

    [JsonPropertyName("storeConfiguration")]
    public string? StoreConfiguration { get; set; }

    [JsonPropertyName("deviceConfiguration")]
    public string? DeviceConfiguration { get; set; }

    [JsonPropertyName("simulatorConfiguration")]
    public string? SimulatorConfiguration { get; set; }

    [JsonPropertyName("storeRuntimeIdentifier")]
    public string? StoreRuntimeIdentifier { get; set; }

    [JsonPropertyName("deviceRuntimeIdentifier")]
    public string? DeviceRuntimeIdentifier { get; set; }

    [JsonPropertyName("simulatorRuntimeIdentifier")]
    public string? SimulatorRuntimeIdentifier { get; set; }

    /// <summary>
    /// Architecture names are plain strings here, not AppArchitecture values.
    /// </summary>
    [JsonPropertyName("storeArchitectures")]
    public List<string> StoreArchitectures { get; set; } = [];

    [JsonPropertyName("deviceArchitectures")]
    public List<string> DeviceArchitectures { get; set; } = [];

    [JsonPropertyName("simulatorArchitectures")]
    public List<string> SimulatorArchitectures { get; set; } = [];

    [JsonPropertyName("storeFormat")]
    public string? StoreFormat { get; set; }

    [JsonPropertyName("deviceFormat")]
    public string? DeviceFormat { get; set; }

    [JsonPropertyName("simulatorFormat")]
    public string? SimulatorFormat { get; set; }

    /// <summary>
    /// Like the other three property maps, the instance created by this initializer compares keys
    /// case-insensitively.
    /// </summary>
    [JsonPropertyName("commonProperties")]
    public Dictionary<string, string> CommonProperties { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("storeProperties")]
    public Dictionary<string, string> StoreProperties { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("deviceProperties")]
    public Dictionary<string, string> DeviceProperties { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("simulatorProperties")]
    public Dictionary<string, string> SimulatorProperties { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class AppPublishStores
{
    [JsonPropertyName("apple")]
    public AppleStoreProfile Apple { get; set; } = new();

    [JsonPropertyName("googlePlay")]
    public GooglePlayStoreProfile GooglePlay { get; set; } = new();

    [JsonPropertyName("microsoftStore")]
    public MicrosoftStoreProfile MicrosoftStore { get; set; } = new();
}

public sealed class AppPublishCloudStorage
{
    [JsonPropertyName("googleDrive")]
    public AppPublishCloudStorageProvider GoogleDrive { get; set; } = new();

    [JsonPropertyName("oneDrive")]
    public AppPublishCloudStorageProvider OneDrive { get; set; } = new();
}

/// <summary>
/// Holds a client id and a redirect URI, each as a literal value or as the name of an environment
/// variable. The same four fields repeat per platform below; this class does not decide which level
/// or form takes precedence.
/// </summary>
public sealed class AppPublishCloudStorageProvider
{
    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("clientIdEnv")]
    public string? ClientIdEnvironmentVariable { get; set; }

    [JsonPropertyName("redirectUri")]
    public string? RedirectUri { get; set; }

    [JsonPropertyName("redirectUriEnv")]
    public string? RedirectUriEnvironmentVariable { get; set; }

    [JsonPropertyName("ios")]
    public AppPublishCloudStoragePlatformProvider Ios { get; set; } = new();

    [JsonPropertyName("android")]
    public AppPublishCloudStoragePlatformProvider Android { get; set; } = new();

    [JsonPropertyName("maccatalyst")]
    public AppPublishCloudStoragePlatformProvider MacCatalyst { get; set; } = new();

    [JsonPropertyName("windows")]
    public AppPublishCloudStoragePlatformProvider Windows { get; set; } = new();
}

public sealed class AppPublishCloudStoragePlatformProvider
{
    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("clientIdEnv")]
    public string? ClientIdEnvironmentVariable { get; set; }

    [JsonPropertyName("redirectUri")]
    public string? RedirectUri { get; set; }

    [JsonPropertyName("redirectUriEnv")]
    public string? RedirectUriEnvironmentVariable { get; set; }
}

/// <summary>
/// Track defaults to "internal" and release status to "completed" when the JSON omits them.
/// </summary>
public sealed class GooglePlayStoreProfile
{
    [JsonPropertyName("packageName")]
    public string PackageName { get; set; } = "";

    [JsonPropertyName("track")]
    public string Track { get; set; } = "internal";

    [JsonPropertyName("releaseStatus")]
    public string ReleaseStatus { get; set; } = "completed";

    /// <summary>
    /// A plain path that sits beside the nullable ServiceAccountJson reference. This class does not
    /// choose between the two.
    /// </summary>
    [JsonPropertyName("serviceAccountJsonPath")]
    public string ServiceAccountJsonPath { get; set; } = "";

    [JsonPropertyName("serviceAccountJson")]
    public SecretValueReference? ServiceAccountJson { get; set; }
}

public sealed class AppPublishSigning
{
    [JsonPropertyName("android")]
    public AndroidSigningProfile Android { get; set; } = new();

    [JsonPropertyName("windows")]
    public WindowsSigningProfile Windows { get; set; } = new();
}

public sealed class AndroidSigningProfile
{
    [JsonPropertyName("keystorePath")]
    public string? KeystorePath { get; set; }

    /// <summary>
    /// The alias falls back to "key" when the JSON omits it.
    /// </summary>
    [JsonPropertyName("keyAlias")]
    public string KeyAlias { get; set; } = "key";

    /// <summary>
    /// Defaults to a reference with every location null rather than to null, so callers must check
    /// its fields, not the object.
    /// </summary>
    [JsonPropertyName("storePassword")]
    public SecretValueReference StorePassword { get; set; } = new();
}

public sealed class WindowsSigningProfile
{
    [JsonPropertyName("certificateThumbprint")]
    public string? CertificateThumbprint { get; set; }
}

public sealed class AppPublishAssets
{
    [JsonPropertyName("windowsSubmissionConfig")]
    public string? WindowsSubmissionConfig { get; set; }

    [JsonPropertyName("windowsMetadataRoot")]
    public string? WindowsMetadataRoot { get; set; }

    [JsonPropertyName("windowsManifest")]
    public string? WindowsManifest { get; set; }
}

public sealed class AppPublishExecution
{
    [JsonPropertyName("windows")]
    public WindowsExecutionProfile Windows { get; set; } = new();
}

/// <summary>
/// All four fields are free-form strings that default to empty. Nothing here checks which strategy
/// names are accepted.
/// </summary>
public sealed class AppPublishVersioning
{
    [JsonPropertyName("marketingVersionStrategy")]
    public string MarketingVersionStrategy { get; set; } = "";

    [JsonPropertyName("versionProjectPath")]
    public string VersionProjectPath { get; set; } = "";

    [JsonPropertyName("marketingVersion")]
    public string MarketingVersion { get; set; } = "";

    [JsonPropertyName("buildNumberStrategy")]
    public string BuildNumberStrategy { get; set; } = "";
}

public sealed class AppleStoreProfile
{
    [JsonPropertyName("apiKeyId")]
    public string? ApiKeyId { get; set; }

    [JsonPropertyName("apiKeyIdEnv")]
    public string? ApiKeyIdEnvironmentVariable { get; set; }

    [JsonPropertyName("issuerId")]
    public string? IssuerId { get; set; }

    [JsonPropertyName("teamId")]
    public string? TeamId { get; set; }

    /// <summary>
    /// False unless the JSON sets it.
    /// </summary>
    [JsonPropertyName("automaticSigning")]
    public bool AutomaticSigning { get; set; }

    /// <summary>
    /// Nullable, unlike the Microsoft Store client secret. PrivateKeyPath below is a separate
    /// plain-path field.
    /// </summary>
    [JsonPropertyName("privateKey")]
    public SecretValueReference? PrivateKey { get; set; }

    [JsonPropertyName("privateKeyPath")]
    public string? PrivateKeyPath { get; set; }
}

public sealed class MicrosoftStoreProfile
{
    [JsonPropertyName("tenantId")]
    public string TenantId { get; set; } = "";

    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = "";

    /// <summary>
    /// Like the Android store password, this is never null by default; an unset secret shows up as
    /// a reference whose locations are all null.
    /// </summary>
    [JsonPropertyName("clientSecret")]
    public SecretValueReference ClientSecret { get; set; } = new();
}

/// <summary>
/// Where a secret is found: an environment variable, a file or a keychain entry. The secret itself
/// is never stored in the profile.
/// </summary>
public sealed class SecretValueReference
{
    [JsonPropertyName("env")]
    public string? EnvironmentVariable { get; set; }

    [JsonPropertyName("file")]
    public string? File { get; set; }

    /// <summary>
    /// Service and account are separate keys that together name one keychain entry.
    /// </summary>
    [JsonPropertyName("keychainService")]
    public string? KeychainService { get; set; }

    [JsonPropertyName("keychainAccount")]
    public string? KeychainAccount { get; set; }
}

public sealed class WindowsExecutionProfile
{
    /// <summary>
    /// Defaults to "auto"; the other accepted values are not defined in this class.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "auto";

    [JsonPropertyName("parallelsVmName")]
    public string? ParallelsVmName { get; set; }

    [JsonPropertyName("useCurrentUser")]
    public bool UseCurrentUser { get; set; }

    [JsonPropertyName("remoteRepositoryRoot")]
    public string? RemoteRepositoryRoot { get; set; }

    /// <summary>The remote repository root trimmed, or null when it is blank.</summary>
    public string? ResolveRemoteRepositoryRoot() =>
        string.IsNullOrWhiteSpace(RemoteRepositoryRoot) ? null : RemoteRepositoryRoot.Trim();
}

/*
 * Builds a starter publish profile for one app and writes it to disk as indented JSON. Its
 * identifiers are derived from the app key and display name. Build settings cover iOS, Android,
 * Mac Catalyst and Windows. Store credentials are given as environment variable names, keychain
 * entries or file paths rather than inline secret values. Two GUIDs are generated on each call, so
 * running it twice produces different files.
 */
using System.Text.Json;

using NextUI.Publish.Model;
using NextUI.Publish.Profile;

namespace NextUI.Publish.Templates;

public sealed class AppPublishTemplateWriter
{
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true
	};

	/// <summary>
	/// Writes the template to outputPath and replaces any file already there. repositoryRoot is
	/// used only to expand outputPath. projectPath is stored twice: once as the app project and
	/// once as the versioning project.
	/// </summary>
	public void WriteTemplate(
		string repositoryRoot,
		string outputPath,
		string appKey,
		string displayName,
		string projectPath)
	{
		// Identifiers are built by string interpolation. For appKey "notes" and displayName
		// "Notes", the Android, iOS and Mac Catalyst ids become com.example.notes, the Windows
		// identity name becomes Example.Notes and the OIDC client id becomes notes.nativeclients.
		// The phone product id is an upper-case GUID, while ApplicationIdGuid keeps the default
		// lower-case format. Platform and property dictionaries ignore key case, so "iOS" and
		// "ios" name the same entry.
		var profile = new AppPublishProfile
		{
			App = new AppPublishApp
			{
				DisplayName = displayName,
				Project = projectPath
			},
			Identity = new AppPublishIdentity
			{
				AppKey = appKey,
				BundleName = displayName,
				AndroidApplicationId = $"com.example.{appKey}",
				IosBundleId = $"com.example.{appKey}",
				MacCatalystBundleId = $"com.example.{appKey}",
				WindowsPackageIdentityName = $"Example.{displayName}",
				WindowsPublisher = "CN=TODO",
				WindowsPhoneProductId = Guid.NewGuid().ToString().ToUpperInvariant(),
				ApplicationIdGuid = Guid.NewGuid().ToString(),
				OidcClientId = appKey + ".nativeclients"
			},
			Versioning = new AppPublishVersioning
			{
				MarketingVersionStrategy = "nerdbankVersionOrValue",
				VersionProjectPath = projectPath,
				MarketingVersion = "1.0.0",
				BuildNumberStrategy = "nerdbankBuildNumberOrHeight"
			},
			Build = new AppPublishBuild
			{
				Platforms = new Dictionary<string, AppPlatformBuildProfile>(StringComparer.OrdinalIgnoreCase)
				{
					["ios"] = new()
					{
						TargetFramework = "net10.0-ios",
						SimulatorConfiguration = "Debug",
						StoreArchitectures = ["arm64"],
						SimulatorArchitectures = ["arm64", "x64"],
						StoreFormat = "ipa",
						SimulatorFormat = "app",
						StoreProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
						{
							["ArchiveOnBuild"] = "true",
							["BuildIpa"] = "true"
						}
					},
					["android"] = new()
					{
						TargetFramework = "net10.0-android",
						StoreArchitectures = ["arm64", "arm", "x64"],
						DeviceArchitectures = ["arm64", "arm", "x64"],
						StoreFormat = "aab",
						DeviceFormat = "apk"
					},
					["maccatalyst"] = new()
					{
						TargetFramework = "net10.0-maccatalyst",
						StoreArchitectures = ["x64", "arm64"],
						DeviceArchitectures = ["x64", "arm64"],
						StoreFormat = "pkg",
						DeviceFormat = "app",
						StoreProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
						{
							["ArchiveOnBuild"] = "true",
							["CreatePackage"] = "true"
						}
					},
					["windows"] = new()
					{
						TargetFramework = "net10.0-windows10.0.19041.0",
						StoreArchitectures = ["x64", "arm64"],
						DeviceArchitectures = ["x64", "arm64"],
						StoreFormat = "msix",
						DeviceFormat = "msix",
						StoreProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
						{
							["WindowsPackageType"] = "MSIX",
							["AppxPackageSigningEnabled"] = "false"
						}
					}
				}
			},
			Stores = new AppPublishStores
			{
				Apple = new AppleStoreProfile
				{
					ApiKeyId = "TODO",
					ApiKeyIdEnvironmentVariable = "NEXTUI_APPLE_API_KEY_ID",
					IssuerId = "TODO",
					AutomaticSigning = true,
					TeamId = "TODO",
					PrivateKey = new SecretValueReference
					{
						KeychainService = "nextui.appstoreconnect.privatekey"
					},
					PrivateKeyPath = "~/.appstoreconnect/private_keys/AuthKey_TODO.p8"
				},
				GooglePlay = new GooglePlayStoreProfile
				{
					ServiceAccountJson = new SecretValueReference
					{
						File = "~/.mitanor/service-account.json"
					}
				},
				MicrosoftStore = new MicrosoftStoreProfile
				{
					ClientSecret = new SecretValueReference
					{
						EnvironmentVariable = "NEXTUI_MICROSOFT_CLIENT_SECRET",
						File = "~/.mitanor/AzureClientSecret.txt"
					}
				}
			},
			Execution = new AppPublishExecution
			{
				Windows = new WindowsExecutionProfile
				{
					Mode = "auto",
					ParallelsVmName = "windows-dev",
					UseCurrentUser = true
				}
			}
		};

		var fullPath = AppPublishProfileLoader.ExpandPath(outputPath, repositoryRoot);
		// Creates any missing parent folders so the write below also works on a fresh output path.
		Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
		File.WriteAllText(fullPath, JsonSerializer.Serialize(profile, JsonOptions));
	}
}

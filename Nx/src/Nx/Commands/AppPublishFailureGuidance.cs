/*
 * Prints Chinese-language recovery hints to the console after an app publish fails, chosen by
 * matching text in the exception against known Windows Store secret, Android signing and Apple
 * signing failures. Write is the entry point: it reads the whole exception as text, loads the
 * publish profile if it can, then runs all three platform checks in turn. Each check first decides
 * whether the failure belongs to it, then prints a headed section whose commands and expected
 * values come from the profile when one loaded. A missing or unreadable profile only drops those
 * profile-specific lines; the generic advice still prints.
 */
using Nx.Engine;
using NextUI.Publish;
using NextUI.Publish.Model;
using Spectre.Console;

namespace Nx.Commands;

/// <summary>
/// Stateless helper; every method writes straight to AnsiConsole and nothing is cached between
/// calls, so it can be called once per failed publish.
/// </summary>
internal static class AppPublishFailureGuidance
{
    /// <summary>
    /// target and profilePath are both ways to find the profile; an explicit profilePath wins over
    /// the target's configured path (see TryLoadProfile).
    /// </summary>
    public static void Write(
        NxContext context,
        string target,
        string project,
        string profilePath,
        string platform,
        Exception ex)
    {
        // ToString rather than Message so that inner exception messages and the stack trace are
        // also searched, since the matching strings may come from a nested tool failure.
        var message = ex.ToString();
        var profile = TryLoadProfile(context, target, profilePath);

        // The non-short-circuiting | is deliberate: all three checks always run, so one message
        // that matches several platforms prints several sections, and the closing rule is drawn
        // once if any of them printed.
        if (TryWriteWindowsSecretGuidance(context, platform, profile, message) |
            TryWriteAndroidSigningGuidance(platform, profile, message) |
            TryWriteAppleSigningGuidance(platform, profile, message))
        {
            // Closing divider printed only after at least one section was written; unrecognised
            // failures produce no output at all.
            AnsiConsole.Write(new Rule().RuleStyle("grey"));
        }
    }

    /// <summary>
    /// Returns true only when it printed the Windows section, so Write knows whether to draw the
    /// closing rule.
    /// </summary>
    private static bool TryWriteWindowsSecretGuidance(
        NxContext context,
        string platform,
        AppPublishProfile? profile,
        string message)
    {
        // First gate: the failure must plausibly be Windows-related, either by platform name or by
        // Store wording in the text, so an AADSTS7000215 message is accepted even when publishing
        // another platform.
        if (!string.Equals(platform, "windows", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("Microsoft Store", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("AADSTS7000215", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Second gate: only the secret-specific failures get this guidance; other Windows publish
        // errors fall through with false.
        if (!message.Contains("AADSTS7000215", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("invalid_client", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("Microsoft Store client secret could not be found.", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Both values may be null when no profile loaded; later steps then omit tenant and client
        // ids and the macOS host commands.
        var microsoftStore = profile?.Stores.MicrosoftStore;
        var windows = profile?.Execution.Windows;

        AnsiConsole.Write(new Rule("[yellow]Windows 发布引导[/]").LeftJustified());

        // AADSTS7000215 and invalid_client are treated as the same case, a secret that was read
        // but rejected; anything else that passed the gate is the missing-secret case.
        if (message.Contains("AADSTS7000215", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("invalid_client", StringComparison.OrdinalIgnoreCase))
        {
            AnsiConsole.MarkupLine("[yellow]原因:[/] 当前 secret 已经被读到了，但 Azure 明确判定它不是有效的 [white]client secret value[/]。");
            AnsiConsole.MarkupLine("[grey]最常见情况是填了 secret 的 ID，而不是 secret 的 Value。[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[yellow]原因:[/] Microsoft Store client secret 当前没有配置成功。");
        }

        // Host commands are printed only on macOS and only when the profile has Windows execution
        // settings, because they run the script inside a Parallels VM through prlctl.
        if (context.IsMac && windows is not null)
        {
            // A blank VM name falls back to "windows-dev"; otherwise surrounding whitespace is
            // trimmed so the name is not split in the command line.
            var vmName = string.IsNullOrWhiteSpace(windows.ParallelsVmName)
                ? "windows-dev"
                : windows.ParallelsVmName.Trim();
            var repoRoot = windows.ResolveRemoteRepositoryRoot();

            // Without a remote repository root the script path cannot be built, so the host
            // commands are skipped and only the in-VM command below is shown.
            if (!string.IsNullOrWhiteSpace(repoRoot))
            {
                // For example root "C:\repo\" yields
                // C:\repo\scripts\setup-windows-store-secret.ps1, quoted in the command because
                // the path may contain spaces.
                var setupScript = BuildWindowsPath(repoRoot, "scripts", "setup-windows-store-secret.ps1");
                var hostSetupCommand =
                    $"prlctl exec {vmName} --current-user powershell -ExecutionPolicy Bypass -File \"{setupScript}\"";
                if (microsoftStore is not null)
                {
                    hostSetupCommand +=
                        $" -TenantId {microsoftStore.TenantId} -ClientId {microsoftStore.ClientId}";
                }

                var verifyScript = BuildWindowsPath(repoRoot, "scripts", "verify-windows-store-secret.ps1");
                var hostVerifyCommand =
                    $"prlctl exec {vmName} --current-user powershell -ExecutionPolicy Bypass -File \"{verifyScript}\"";
                if (microsoftStore is not null)
                {
                    hostVerifyCommand +=
                        $" -TenantId {microsoftStore.TenantId} -ClientId {microsoftStore.ClientId}";
                }

                AnsiConsole.MarkupLine("[blue]在 macOS 宿主机上可直接运行：[/]");
                AnsiConsole.MarkupLine($"[white]{hostSetupCommand.EscapeMarkup()}[/]");

                AnsiConsole.MarkupLine("[blue]如果你想先验证“文件解密值”和 Azure 是否一致，可运行：[/]");
                AnsiConsole.MarkupLine($"[white]{hostVerifyCommand.EscapeMarkup()}[/]");
            }
        }

        // Relative script path: this variant assumes the user's PowerShell is already in the
        // repository root inside the VM, and it is printed whether or not the host commands were.
        var command = "powershell -ExecutionPolicy Bypass -File .\\scripts\\setup-windows-store-secret.ps1";
        if (microsoftStore is not null)
        {
            command += $" -TenantId {microsoftStore.TenantId} -ClientId {microsoftStore.ClientId}";
        }

        AnsiConsole.MarkupLine("[blue]如果你已经在 Windows VM 里开了 PowerShell，运行：[/]");
        AnsiConsole.MarkupLine($"[white]{command.EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine("[blue]如果之前设过错误的用户级环境变量，先清掉它：[/]");
        // EscapeMarkup is required here because the square brackets in the PowerShell type name
        // would otherwise be parsed as Spectre markup tags.
        AnsiConsole.MarkupLine($"[white]{"[Environment]::SetEnvironmentVariable('NEXTUI_MICROSOFT_CLIENT_SECRET', $null, 'User')".EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine("[grey]脚本会先验证 secret，再把它以当前 Windows 用户的 DPAPI 加密形式写入 ~/.mitanor/AzureClientSecret.txt。[/]");

        return true;
    }

    /// <summary>
    /// Same two-gate pattern as the Windows check; "Android Debug" appears in both gates, so that
    /// phrase alone is enough to print the section.
    /// </summary>
    private static bool TryWriteAndroidSigningGuidance(string platform, AppPublishProfile? profile, string message)
    {
        if (!string.Equals(platform, "android", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("Android App Bundle", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("Android Debug", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Signing-related wording only; other Android build failures return false without output.
        if (!message.Contains("signed with the wrong key", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("Android Debug", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("jarsigner", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("AndroidKeyStore", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("keystore", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var signing = profile?.Signing.Android;
        var appKey = profile?.AppKey ?? "samplex";

        AnsiConsole.Write(new Rule("[yellow]Android 发布引导[/]").LeftJustified());
        AnsiConsole.MarkupLine("[yellow]原因:[/] 当前 AAB 没有使用 Play Console 认可的上传证书，构建很可能回退到了调试签名。");

        // Each expected signing value is printed only when configured, so a profile without
        // Android signing settings still gets the generic setup and verify commands.
        if (!string.IsNullOrWhiteSpace(signing?.KeystorePath))
        {
            AnsiConsole.MarkupLine($"[blue]期望的发布 keystore 路径:[/] [white]{signing.KeystorePath.EscapeMarkup()}[/]");
        }

        if (!string.IsNullOrWhiteSpace(signing?.StorePassword.EnvironmentVariable))
        {
            AnsiConsole.MarkupLine($"[blue]期望的密码环境变量:[/] [white]{signing.StorePassword.EnvironmentVariable.EscapeMarkup()}[/]");
        }

        // A Keychain entry needs both service and account; a half-configured pair prints nothing.
        if (!string.IsNullOrWhiteSpace(signing?.StorePassword.KeychainService) &&
            !string.IsNullOrWhiteSpace(signing.StorePassword.KeychainAccount))
        {
            AnsiConsole.MarkupLine(
                $"[blue]期望的 macOS Keychain 项:[/] [white]{signing.StorePassword.KeychainService.EscapeMarkup()} / {signing.StorePassword.KeychainAccount.EscapeMarkup()}[/]");
        }

        if (!string.IsNullOrWhiteSpace(signing?.KeyAlias))
        {
            AnsiConsole.MarkupLine($"[blue]期望的 key alias:[/] [white]{signing.KeyAlias.EscapeMarkup()}[/]");
        }

        AnsiConsole.MarkupLine("[blue]推荐先安装到 ~/.mitanor/android 并限制权限：[/]");
        AnsiConsole.MarkupLine("[white]./scripts/setup-android-signing.sh --source /path/to/myapp.keystore[/]");

        var verifyCommand = $"jarsigner -verify -verbose -certs artifacts/apps/{appKey}/android/store/*.aab";
        AnsiConsole.MarkupLine("[blue]修复后可用下面命令确认 AAB 不是 Android Debug 证书：[/]");
        AnsiConsole.MarkupLine($"[white]{verifyCommand.EscapeMarkup()}[/]");

        return true;
    }

    /// <summary>
    /// Unlike the other checks there is no platform gate: any message with one of these Apple
    /// signing phrases triggers the section, regardless of the platform argument.
    /// </summary>
    private static bool TryWriteAppleSigningGuidance(string platform, AppPublishProfile? profile, string message)
    {
        if (!message.Contains("No valid iOS code signing keys found", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("No valid MacCatalyst code signing keys found", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("Apple private key not found", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("Cloud signing permission error", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("cloud-managed distribution certificates", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("No profiles for", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("errSecInternalComponent", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("unable to build chain to self-signed root", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("administrator’s name and password", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("administrator's name and password", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any platform other than maccatalyst, including a non-Apple one, is looked up as "ios".
        var applePlatform = string.Equals(platform, "maccatalyst", StringComparison.OrdinalIgnoreCase)
            ? "maccatalyst"
            : "ios";

        AppPlatformBuildProfile? platformProfile = null;
        // When profile is null the call is skipped and platformProfile stays null, which turns off
        // the StoreProperties lines below.
        profile?.Build.Platforms.TryGetValue(applePlatform, out platformProfile);

        AnsiConsole.Write(new Rule("[yellow]Apple 发布引导[/]").LeftJustified());

        // The reason blocks below are independent ifs, not else-ifs, so a message containing
        // several phrases prints every matching explanation in sequence.
        if (message.Contains("No valid iOS code signing keys found", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("No valid MacCatalyst code signing keys found", StringComparison.OrdinalIgnoreCase))
        {
            // Compared with == true so that a missing profile, which yields null, counts as manual
            // signing.
            var automaticSigning = profile?.Stores.Apple.AutomaticSigning == true;
            AnsiConsole.MarkupLine("[yellow]原因:[/] 当前机器还拿不到可用于 Apple 归档/导出的签名身份。");
            if (automaticSigning)
            {
                AnsiConsole.MarkupLine("[blue]当前配置走自动签名，先确认：[/]");
                AnsiConsole.MarkupLine("[white]1. Xcode -> Settings -> Accounts 里已登录正确的 Apple Developer 账号[/]");
                if (!string.IsNullOrWhiteSpace(profile?.Stores.Apple.TeamId))
                {
                    AnsiConsole.MarkupLine($"[white]2. Team ID 与配置一致：{profile.Stores.Apple.TeamId.EscapeMarkup()}[/]");
                }

                AnsiConsole.MarkupLine("[white]3. 重新执行 nx publish，它会调用 xcodebuild -allowProvisioningUpdates[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[blue]导入 .p12 证书到登录 keychain：[/]");
                AnsiConsole.MarkupLine("[white]./scripts/import-apple-signing-certificate.sh --source /path/to/certificate.p12[/]");
            }
            AnsiConsole.MarkupLine("[blue]先检查签名身份：[/]");
            AnsiConsole.MarkupLine("[white]security find-identity -v -p codesigning[/]");
            AnsiConsole.MarkupLine("[blue]快速体检脚本：[/]");
            AnsiConsole.MarkupLine("[white]./scripts/verify-apple-publish-assets.sh[/]");
        }

        if (message.Contains("errSecInternalComponent", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("unable to build chain to self-signed root", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("administrator’s name and password", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("administrator's name and password", StringComparison.OrdinalIgnoreCase))
        {
            AnsiConsole.MarkupLine("[yellow]原因:[/] 当前 Apple Distribution 很可能已经存在，但它的 WWDR 中间证书链或私钥访问权限仍然不对。");
            AnsiConsole.MarkupLine("[grey]最常见情况是旧 WWDR 仍在生效，或者证书被导入到了 System.keychain，导致 codesign 弹管理员口令。[/]");
            AnsiConsole.MarkupLine("[blue]先跑体检脚本：[/]");
            AnsiConsole.MarkupLine("[white]./scripts/verify-apple-publish-assets.sh[/]");
            AnsiConsole.MarkupLine("[blue]如果你有原始 .p12，重新导入到登录 keychain：[/]");
            AnsiConsole.MarkupLine("[white]./scripts/import-apple-signing-certificate.sh --source /path/to/certificate.p12[/]");
            AnsiConsole.MarkupLine("[grey]导入脚本会自动补齐官方 WWDR G3 中间证书，并给 codesign/productbuild/productsign 预授权。[/]");
        }

        if (message.Contains("Cloud signing permission error", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("cloud-managed distribution certificates", StringComparison.OrdinalIgnoreCase))
        {
            AnsiConsole.MarkupLine("[yellow]原因:[/] 当前 App Store Connect 认证已经可用，但账号没有 cloud-managed distribution certificates 权限。");
            AnsiConsole.MarkupLine("[blue]需要 Team 的 Account Holder 或 Admin 在 Apple 开发者团队里给当前账号开启对应权限。[/]");
            AnsiConsole.MarkupLine("[grey]这类错误发生在 xcodebuild -allowProvisioningUpdates 访问 Apple 云签名服务时，不是本地 secret 或脚本格式问题。[/]");
        }

        if (message.Contains("No profiles for", StringComparison.OrdinalIgnoreCase))
        {
            AnsiConsole.MarkupLine("[yellow]原因:[/] Apple 侧还没有给当前 bundle id 准备好可用的发布 provisioning profile。");
            AnsiConsole.MarkupLine("[grey]如果你走自动签名，通常是因为云签名权限不足，导致 Xcode 不能自动补 profile。[/]");
        }

        // TryGetValue behind ?. returns bool?, hence the == true; an absent key, a null profile or
        // a blank value all skip the line.
        if (platformProfile?.StoreProperties.TryGetValue("CodesignProvision", out var provision) == true &&
            !string.IsNullOrWhiteSpace(provision))
        {
            AnsiConsole.MarkupLine($"[blue]期望的 Provisioning Profile:[/] [white]{provision.EscapeMarkup()}[/]");
        }

        if (platformProfile?.StoreProperties.TryGetValue("CodesignKey", out var codesignKey) == true &&
            !string.IsNullOrWhiteSpace(codesignKey))
        {
            AnsiConsole.MarkupLine($"[blue]期望的签名证书:[/] [white]{codesignKey.EscapeMarkup()}[/]");
        }

        if (platformProfile?.StoreProperties.TryGetValue("PackageSigningKey", out var packageSigningKey) == true &&
            !string.IsNullOrWhiteSpace(packageSigningKey))
        {
            AnsiConsole.MarkupLine($"[blue]期望的安装包签名证书:[/] [white]{packageSigningKey.EscapeMarkup()}[/]");
        }

        // PrivateKeyPath takes precedence over PrivateKey.File; either may be unset, leaving the
        // file line out.
        var privateKeyPath = profile?.Stores.Apple.PrivateKeyPath ?? profile?.Stores.Apple.PrivateKey?.File;
        var privateKeyKeychainService = profile?.Stores.Apple.PrivateKey?.KeychainService;
        var appleApiKeyId = ResolveAppleApiKeyId(profile?.Stores.Apple);
        var privateKeyAccount = profile?.Stores.Apple.PrivateKey?.KeychainAccount ?? appleApiKeyId;
        if (!string.IsNullOrWhiteSpace(privateKeyKeychainService) &&
            !string.IsNullOrWhiteSpace(privateKeyAccount))
        {
            AnsiConsole.MarkupLine(
                $"[blue]App Store Connect API key(Keychain):[/] [white]{privateKeyKeychainService.EscapeMarkup()} / {privateKeyAccount.EscapeMarkup()}[/]");
        }

        if (!string.IsNullOrWhiteSpace(privateKeyPath))
        {
            AnsiConsole.MarkupLine($"[blue]App Store Connect API key 文件:[/] [white]{privateKeyPath.EscapeMarkup()}[/]");
        }

        if (!string.IsNullOrWhiteSpace(profile?.Stores.Apple.ApiKeyIdEnvironmentVariable))
        {
            AnsiConsole.MarkupLine($"[blue]Apple API Key ID 环境变量:[/] [white]{profile.Stores.Apple.ApiKeyIdEnvironmentVariable.EscapeMarkup()}[/]");
        }

        if (!string.IsNullOrWhiteSpace(profile?.Stores.Apple.TeamId))
        {
            AnsiConsole.MarkupLine($"[blue]Apple Team ID:[/] [white]{profile.Stores.Apple.TeamId.EscapeMarkup()}[/]");
        }

        AnsiConsole.MarkupLine("[blue]安装 .p8 到 Keychain：[/]");
        // The same key id fills both the --api-key-id argument and the AuthKey_ file name, e.g. id
        // ABC123 gives --source /path/to/AuthKey_ABC123.p8; this line prints even without a
        // profile.
        AnsiConsole.MarkupLine($"[white]{"./scripts/setup-app-store-connect-key.sh --api-key-id "}{appleApiKeyId.EscapeMarkup()}{" --source /path/to/AuthKey_"}{appleApiKeyId.EscapeMarkup()}{".p8"}[/]");
        AnsiConsole.MarkupLine("[grey]如需兼容旧工具，再追加 --target-dir ~/.appstoreconnect/private_keys。[/]");
        // Automatic signing lets xcodebuild fetch profiles itself, so the manual profile install
        // command is shown only for manual signing.
        if (profile?.Stores.Apple.AutomaticSigning == true)
        {
            AnsiConsole.MarkupLine("[blue]自动签名会在导出阶段调用 xcodebuild -allowProvisioningUpdates。[/]");
            AnsiConsole.MarkupLine("[grey]只有旧的手工签名链路，才需要继续手工安装 provisioning profile。[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[blue]安装 provisioning profile：[/]");
            AnsiConsole.MarkupLine("[white]./scripts/install-apple-provisioning-profile.sh --source /path/to/profile.mobileprovision[/]");
        }

        return true;
    }

    /// <summary>
    /// Returns null instead of throwing, because it runs while already reporting a failure and must
    /// not hide the original error.
    /// </summary>
    private static AppPublishProfile? TryLoadProfile(NxContext context, string target, string profilePath)
    {
        var resolvedPath = profilePath;
        // The target's configured profile path is consulted only when no explicit path was given
        // and the target exists in PublishTargets.
        if (string.IsNullOrWhiteSpace(resolvedPath) &&
            !string.IsNullOrWhiteSpace(target) &&
            context.Config.PublishTargets.TryGetValue(target, out var publishTarget))
        {
            resolvedPath = publishTarget.ProfilePath;
        }

        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            return null;
        }

        // Any loading error, such as a missing or malformed profile file, is swallowed and treated
        // as no profile, so guidance still prints without profile details.
        try
        {
            var service = new AppPublishService();
            return service.LoadProfile(context.RootDirectory, resolvedPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Always returns non-empty text; callers print it directly into a shell command.
    /// </summary>
    private static string ResolveAppleApiKeyId(AppleStoreProfile? profile)
    {
        if (profile is null)
        {
            return "TODO";
        }

        // The environment variable named by the profile takes priority over the profile's own
        // ApiKeyId, and only a non-blank value counts; a set-but-empty variable falls back to
        // ApiKeyId.
        if (!string.IsNullOrWhiteSpace(profile.ApiKeyIdEnvironmentVariable))
        {
            var environmentValue = Environment.GetEnvironmentVariable(profile.ApiKeyIdEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                return environmentValue.Trim();
            }
        }

        return string.IsNullOrWhiteSpace(profile.ApiKeyId)
            ? "TODO"
            : profile.ApiKeyId.Trim();
    }

    /// <summary>
    /// Joins with backslashes for a path used inside the Windows VM, regardless of the host OS,
    /// which is why Path.Combine is not used.
    /// </summary>
    private static string BuildWindowsPath(string root, params string[] segments)
    {
        var cleanRoot = root.TrimEnd('\\', '/');
        // Blank segments are dropped and leading or trailing slashes of either kind are stripped,
        // so "scripts/" and "/x.ps1" still join as root\scripts\x.ps1; slashes inside a segment
        // are left as they are.
        var cleanSegments = segments
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .Select(segment => segment.Trim('\\', '/'));
        return cleanRoot + "\\" + string.Join("\\", cleanSegments);
    }
}

/*
 * Checks a deploy environment's nginx reverse-proxy settings, renders an nginx site config from
 * them, reports proxy status per host and installs the rendered file on each proxy host.
 * ResolveProxyHosts picks the hosts. Each host is either local, where commands run through bash or
 * PowerShell, or remote, where commands run over ssh and files are copied with scp. SyncConfig
 * renders the text once and pushes it to every host. Each install backs up the old file, copies
 * the new one in, runs a test command that restores the backup on failure, and then reloads.
 * Status queries catch every per-host error and return it as part of the status.
 */
using System.Diagnostics.CodeAnalysis;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Deploy;

internal static class ReverseProxyManager
{
    /// <summary>
    /// Temp config files are written with this encoding so they start directly with the generated
    /// comment line, with no byte-order mark in front.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8WithoutBom = new(false);

    /// <summary>
    /// Gathers every problem instead of stopping at the first, so one environment can produce
    /// several messages. An environment without a proxy section counts as valid and returns an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> ValidateConfiguration(ResolvedDeployTarget resolved)
    {
        var issues = new List<string>();
        var proxy = resolved.Environment.Proxy;
        if (proxy is null)
            return issues;

        // The comparison ignores case, so "NGINX" passes; a null kind fails.
        if (!string.Equals(proxy.Kind, "nginx", StringComparison.OrdinalIgnoreCase))
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 当前仅支持 proxy.kind=nginx。");

        if (string.IsNullOrWhiteSpace(resolved.Environment.PublicOrigin))
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 配置了 proxy，但缺少 publicOrigin。");

        // This matches RenderNginxConfig, which falls back to listenUrl when upstreamUrl is blank,
        // so it only reports when both are empty.
        if (string.IsNullOrWhiteSpace(proxy.UpstreamUrl) && string.IsNullOrWhiteSpace(resolved.Environment.ListenUrl))
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 配置了 proxy，但缺少 upstreamUrl 或 listenUrl。");

        // Only an explicit upstreamUrl is checked for being an absolute URL here; a listenUrl that
        // is not absolute passes this check but makes RenderNginxConfig throw.
        if (!string.IsNullOrWhiteSpace(proxy.UpstreamUrl) && !Uri.TryCreate(proxy.UpstreamUrl, UriKind.Absolute, out _))
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 的 proxy.upstreamUrl 不是合法 URL。");

        foreach (var proxyHost in proxy.Hosts)
        {
            if (string.IsNullOrWhiteSpace(proxyHost.Host))
                issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 的 proxy.hosts 存在空的 host 配置。");

            // A blank operating-system label is accepted. Each host with a non-Linux label adds
            // its own copy of this message, so two "windows" hosts give two identical entries.
            if (!string.IsNullOrWhiteSpace(proxyHost.OperatingSystem) && !IsLinuxLabel(proxyHost.OperatingSystem))
                issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 当前仅支持在 Linux 主机上检查或生成 nginx proxy 配置。");
        }

        return issues;
    }

    public static bool HasProxy(ResolvedDeployTarget resolved) => resolved.Environment.Proxy is not null;

    /// <summary>
    /// With transport "local" and no hosts configured this is true, because ResolveProxyHosts then
    /// supplies a synthetic local host.
    /// </summary>
    public static bool HasInspectableHosts(ResolvedDeployTarget resolved)
    {
        return ResolveProxyHosts(resolved).Count > 0;
    }

    [ExcludeFromCodeCoverage]
    public static IReadOnlyList<DeployProxyHostStatus> GetHostStatuses(ResolvedDeployTarget resolved)
    {
        // Returns one status per resolved host, in order. Hosts are queried one after another, and
        // each remote query has its own 30-second timeout.
        var statuses = new List<DeployProxyHostStatus>();
        foreach (var host in ResolveProxyHosts(resolved))
            statuses.Add(GetHostStatus(resolved, host));

        return statuses;
    }

    [ExcludeFromCodeCoverage]
    public static void SyncConfig(ResolvedDeployTarget resolved, bool dryRun)
    {
        // Preconditions are checked in this order before anything is rendered. Rendering once
        // gives every host identical text, including the same timestamp line. If one host throws,
        // the loop stops: earlier hosts already hold the new config and later ones are untouched.
        var proxy = resolved.Environment.Proxy ?? throw new InvalidOperationException($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 未配置 proxy。");
        if (string.IsNullOrWhiteSpace(proxy.ConfigPath))
            throw new InvalidOperationException($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 的 proxy 缺少 configPath。");

        var hosts = ResolveProxyHosts(resolved);
        if (hosts.Count == 0)
            throw new InvalidOperationException($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 未解析到可同步 proxy 的主机。");

        var rendered = RenderNginxConfig(resolved);
        foreach (var host in hosts)
            SyncConfigToHost(resolved, host, rendered, dryRun);
    }

    /// <summary>
    /// Builds the whole config as text and throws when there is no proxy, the kind is not nginx,
    /// publicOrigin is not absolute, or no absolute upstream URL can be found.
    /// </summary>
    public static string RenderNginxConfig(ResolvedDeployTarget resolved)
    {
        var proxy = resolved.Environment.Proxy ?? throw new InvalidOperationException($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 未配置 proxy。");
        if (!string.Equals(proxy.Kind, "nginx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"当前仅支持 proxy.kind=nginx，实际为 {proxy.Kind}。");

        if (!Uri.TryCreate(resolved.Environment.PublicOrigin, UriKind.Absolute, out var publicOrigin))
            throw new InvalidOperationException($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 缺少合法的 publicOrigin。");

        var upstreamSource = !string.IsNullOrWhiteSpace(proxy.UpstreamUrl)
            ? proxy.UpstreamUrl!
            : resolved.Environment.ListenUrl;
        if (!Uri.TryCreate(upstreamSource, UriKind.Absolute, out var upstreamUri))
            throw new InvalidOperationException($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 缺少合法的 proxy.upstreamUrl 或 listenUrl。");

        var serverName = !string.IsNullOrWhiteSpace(proxy.ServerName)
            ? proxy.ServerName!.Trim()
            : publicOrigin.Host;
        // For target "My-App" and environment "Prod", SanitizeToken gives "my_app" and "prod", so
        // the upstream block is named "my_app_prod".
        var upstreamName = $"{SanitizeToken(resolved.TargetName)}_{SanitizeToken(resolved.EnvironmentName)}";
        // proxy_pass goes through the upstream block below, so its keepalive pool is used; any path
        // or query in the upstream URL is dropped, and Uri supplies the default port when none is
        // given (80 for http).
        var upstreamDirective = $"{upstreamUri.Scheme}://{upstreamName}";
        var builder = new System.Text.StringBuilder();
        // The UTC timestamp makes every render differ on this line, even when the settings have
        // not changed.
        builder.AppendLine($"# Generated by nx deploy proxy-config on {DateTimeOffset.UtcNow:O}");
        builder.AppendLine($"# Target: {resolved.TargetName}/{resolved.EnvironmentName}");
        if (!string.IsNullOrWhiteSpace(proxy.ConfigPath))
            builder.AppendLine($"# Suggested path: {proxy.ConfigPath}");
        builder.AppendLine();
        builder.AppendLine($"upstream {upstreamName} {{");
        builder.AppendLine($"    server {upstreamUri.Host}:{upstreamUri.Port};");
        // Up to 32 idle upstream connections are kept open per nginx worker; reusing them relies
        // on the HTTP/1.1 proxy_http_version set below.
        builder.AppendLine("    keepalive 32;");
        builder.AppendLine("}");
        builder.AppendLine();

        // An https origin gives two server blocks: a port-80 block that answers with a 301 to the
        // same host and URI over https, then a 443 block. Any other scheme gives a single port-80
        // block. Both branches leave the server block open for the shared location block.
        if (string.Equals(publicOrigin.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("server {");
            builder.AppendLine("    listen 80;");
            builder.AppendLine($"    server_name {serverName};");
            builder.AppendLine("    return 301 https://$host$request_uri;");
            builder.AppendLine("}");
            builder.AppendLine();
            builder.AppendLine("server {");
            builder.AppendLine("    listen 443 ssl http2;");
            builder.AppendLine($"    server_name {serverName};");
            builder.AppendLine();
            // Without configured certificate paths, a commented placeholder line is written, so
            // nginx ignores it and the operator can fill it in.
            builder.AppendLine(string.IsNullOrWhiteSpace(proxy.TlsCertificatePath)
                ? "    # ssl_certificate /etc/letsencrypt/live/example/fullchain.pem;"
                : $"    ssl_certificate {proxy.TlsCertificatePath};");
            builder.AppendLine(string.IsNullOrWhiteSpace(proxy.TlsCertificateKeyPath)
                ? "    # ssl_certificate_key /etc/letsencrypt/live/example/privkey.pem;"
                : $"    ssl_certificate_key {proxy.TlsCertificateKeyPath};");
            if (!string.IsNullOrWhiteSpace(proxy.TlsOptionsIncludePath))
                builder.AppendLine($"    include {proxy.TlsOptionsIncludePath};");
            if (!string.IsNullOrWhiteSpace(proxy.TlsDhParamPath))
                builder.AppendLine($"    ssl_dhparam {proxy.TlsDhParamPath};");
        }
        else
        {
            builder.AppendLine("server {");
            builder.AppendLine("    listen 80;");
            builder.AppendLine($"    server_name {serverName};");
        }

        builder.AppendLine();
        builder.AppendLine("    location / {");
        builder.AppendLine($"        proxy_pass {upstreamDirective};");
        builder.AppendLine("        proxy_http_version 1.1;");
        builder.AppendLine("        proxy_set_header Host $host;");
        builder.AppendLine("        proxy_set_header X-Forwarded-Host $host;");
        builder.AppendLine("        proxy_set_header X-Forwarded-Proto $scheme;");
        builder.AppendLine("        proxy_set_header X-Forwarded-Port $server_port;");
        builder.AppendLine("        proxy_set_header X-Forwarded-For $remote_addr;");
        // Passing Upgrade and sending Connection "upgrade" lets WebSocket upgrade requests through
        // to the upstream.
        builder.AppendLine("        proxy_set_header Upgrade $http_upgrade;");
        builder.AppendLine("        proxy_set_header Connection \"upgrade\";");
        // Extra headers come after the defaults. Entries with a blank key or value are skipped,
        // and values are written as given, so nginx variables in them stay live.
        foreach (var header in proxy.ProxySetHeaders)
        {
            if (!string.IsNullOrWhiteSpace(header.Key) && !string.IsNullOrWhiteSpace(header.Value))
                builder.AppendLine($"        proxy_set_header {header.Key} {header.Value};");
        }

        builder.AppendLine("        proxy_read_timeout 300s;");
        builder.AppendLine("    }");
        builder.AppendLine("}");

        return builder.ToString();
    }

    [ExcludeFromCodeCoverage]
    private static DeployProxyHostStatus GetHostStatus(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        try
        {
            var serviceStatus = QueryServiceState(resolved, host);
            var version = QueryNginxVersion(host);
            var (configPath, configState) = QueryConfigState(resolved, host);
            return new DeployProxyHostStatus(DescribeHost(host), serviceStatus, version, configPath, configState, null);
        }
        catch (Exception ex)
        {
            return new DeployProxyHostStatus(DescribeHost(host), "unknown", null, resolved.Environment.Proxy?.ConfigPath, null, ex.Message);
        }
    }

    [ExcludeFromCodeCoverage]
    private static string QueryServiceState(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        var proxy = resolved.Environment.Proxy!;
        if (!string.IsNullOrWhiteSpace(proxy.StatusCommand))
        {
            var customStatus = ExecuteCommand(host, proxy.StatusCommand!, TimeSpan.FromSeconds(30), silent: true);
            return Normalize(customStatus.Output);
        }

        if (!IsLinuxTarget(host))
            return "unmanaged";

        // systemctl is-active exits non-zero for a stopped unit; "|| true" keeps the exit code 0
        // so ExecuteCommand does not throw, and the printed state, such as "inactive", is
        // returned.
        var systemd = ExecuteCommand(host, "systemctl is-active nginx 2>/dev/null || true", TimeSpan.FromSeconds(30), silent: true);
        return Normalize(systemd.Output);
    }

    [ExcludeFromCodeCoverage]
    private static string? QueryNginxVersion(NxDeployHost host)
    {
        // nginx -v prints its version on stderr, so both calls send stderr to stdout; grep keeps
        // only the version line, not a shell's "command not found".
        var result = ExecuteCommand(host, "(nginx -v || /usr/sbin/nginx -v) 2>&1 | grep -m1 'nginx version' || true", TimeSpan.FromSeconds(30), silent: true);
        // When grep matches nothing, for example because nginx is not installed, the output is
        // empty and the version is null.
        return string.IsNullOrWhiteSpace(result.Output) ? null : result.Output.Trim();
    }

    [ExcludeFromCodeCoverage]
    private static (string? ConfigPath, string? ConfigState) QueryConfigState(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        // Without a configPath there is nothing to check, so both values are null. A local host is
        // checked with File.Exists on this machine; a remote host is checked with a shell test
        // over ssh.
        var configPath = resolved.Environment.Proxy?.ConfigPath;
        if (string.IsNullOrWhiteSpace(configPath))
            return (null, null);

        if (IsLocalHost(host))
            return (configPath, File.Exists(configPath) ? "present" : "missing");

        // The path goes inside single quotes in the remote command, so a quote in it is escaped
        // first: a'b becomes a'"'"'b.
        var escaped = EscapeForSingleQuotedBash(configPath!);
        var result = ExecuteCommand(host, "if [ -f '" + escaped + "' ]; then echo present; else echo missing; fi", TimeSpan.FromSeconds(30), silent: true);
        return (configPath, Normalize(result.Output));
    }

    private static IReadOnlyList<NxDeployHost> ResolveProxyHosts(ResolvedDeployTarget resolved)
    {
        // Explicit proxy.hosts win. Otherwise local transport uses the environment's hosts, or a
        // synthetic "local" host labelled with this machine's OS. Any other transport uses the
        // environment's hosts, which may be empty.
        var proxy = resolved.Environment.Proxy;
        if (proxy is null)
            return [];

        if (proxy.Hosts.Count > 0)
            return proxy.Hosts;

        if (string.Equals(resolved.Environment.Transport, "local", StringComparison.OrdinalIgnoreCase))
        {
            return resolved.Environment.Hosts.Count > 0
                ? resolved.Environment.Hosts
                : [new NxDeployHost { Host = "local", OperatingSystem = GetCurrentOsLabel() }];
        }

        return resolved.Environment.Hosts;
    }

    [ExcludeFromCodeCoverage]
    private static void SyncConfigToHost(ResolvedDeployTarget resolved, NxDeployHost host, string config, bool dryRun)
    {
        var proxy = resolved.Environment.Proxy!;
        var configPath = proxy.ConfigPath!;
        // The GUID keeps temp names unique, so concurrent syncs of the same target do not
        // overwrite each other's files.
        var tempFileName = $"{SanitizeToken(resolved.TargetName)}_{SanitizeToken(resolved.EnvironmentName)}_{Guid.NewGuid():N}.conf";
        if (IsLocalHost(host))
        {
            var localTempPath = Path.Combine(Path.GetTempPath(), tempFileName);
            // Dry-run only prints the planned copy, test and reload, and returns before any file
            // is written.
            if (dryRun)
            {
                AnsiConsole.MarkupLine("[grey]dry-run: " + $"sync proxy config -> {configPath} ({DescribeHost(host)})".EscapeMarkup() + "[/]");
                var localTestCommand = ResolveTestCommand(proxy, host);
                var localReloadCommand = ResolveReloadCommand(proxy, host);
                if (!string.IsNullOrWhiteSpace(localTestCommand))
                    AnsiConsole.MarkupLine("[grey]dry-run: " + $"test proxy config with {localTestCommand}".EscapeMarkup() + "[/]");
                if (!string.IsNullOrWhiteSpace(localReloadCommand))
                    AnsiConsole.MarkupLine("[grey]dry-run: " + $"reload proxy with {localReloadCommand}".EscapeMarkup() + "[/]");
                return;
            }

            // The temp file is deleted in the finally block even when the install throws, so a
            // failed sync does not leave it behind.
            File.WriteAllText(localTempPath, config, Utf8WithoutBom);
            try
            {
                // Windows installs with file operations in this process; every other OS runs the
                // same bash install script used for remote hosts, pointed at the local temp path.
                if (OperatingSystem.IsWindows())
                {
                    InstallConfigLocallyOnWindows(resolved, localTempPath, configPath);
                }
                else
                {
                    var command = BuildInstallScript(resolved, host, localTempPath);
                    ExecuteCommand(host, command, TimeSpan.FromMinutes(2), silent: true);
                }
            }
            finally
            {
                TryDeleteFile(localTempPath);
            }

            AnsiConsole.MarkupLine("[green]proxy 已同步:[/] " + DescribeHost(host) + " -> " + configPath);
            return;
        }

        var tempPath = Path.Combine(Path.GetTempPath(), tempFileName);
        // The remote copy goes under /tmp with the same unique name; the install script removes it
        // on the remote host.
        var remoteTempPath = "/tmp/" + tempFileName;

        if (dryRun)
        {
            AnsiConsole.MarkupLine("[grey]dry-run: " + $"sync proxy config -> {configPath} ({DescribeHost(host)})".EscapeMarkup() + "[/]");
            AnsiConsole.MarkupLine("[grey]dry-run: " + $"scp <rendered nginx config> {BuildRemoteAuthority(host)}:{remoteTempPath}".EscapeMarkup() + "[/]");
            var remoteTestCommand = ResolveTestCommand(proxy, host);
            var remoteReloadCommand = ResolveReloadCommand(proxy, host);
            if (!string.IsNullOrWhiteSpace(remoteTestCommand))
                AnsiConsole.MarkupLine("[grey]dry-run: " + $"test proxy config with {remoteTestCommand}".EscapeMarkup() + "[/]");
            if (!string.IsNullOrWhiteSpace(remoteReloadCommand))
                AnsiConsole.MarkupLine("[grey]dry-run: " + $"reload proxy with {remoteReloadCommand}".EscapeMarkup() + "[/]");
            return;
        }

        File.WriteAllText(tempPath, config, Utf8WithoutBom);
        try
        {
            // The upload must finish first, because the install script reads the file from
            // remoteTempPath.
            UploadFile(host, tempPath, remoteTempPath);
            var command = BuildInstallScript(resolved, host, remoteTempPath);
            ExecuteCommand(host, command, TimeSpan.FromMinutes(2), silent: true);
        }
        finally
        {
            TryDeleteFile(tempPath);
        }

        AnsiConsole.MarkupLine("[green]proxy 已同步:[/] " + DescribeHost(host) + " -> " + configPath);
    }

    [ExcludeFromCodeCoverage]
    private static void InstallConfigLocallyOnWindows(ResolvedDeployTarget resolved, string tempPath, string configPath)
    {
        var proxy = resolved.Environment.Proxy!;
        if (proxy.UseSudo)
            throw new InvalidOperationException("Windows 本地 proxy-sync 暂不支持 useSudo=true。");

        // The backup sits beside the config as "<configPath>.bak.nx" and is deleted in the finally
        // block whether the install succeeds or fails.
        var backupPath = configPath + ".bak.nx";
        var configDir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(configDir))
            Directory.CreateDirectory(configDir);

        var hadBackup = File.Exists(configPath);
        if (hadBackup)
            File.Copy(configPath, backupPath, overwrite: true);

        try
        {
            File.Copy(tempPath, configPath, overwrite: true);

            var testCommand = ResolveTestCommand(proxy, new NxDeployHost { Host = "local", OperatingSystem = "windows" });
            if (!string.IsNullOrWhiteSpace(testCommand))
                ExecuteCommand(new NxDeployHost { Host = "local", OperatingSystem = "windows" }, testCommand, TimeSpan.FromMinutes(1), silent: true);

            var reloadCommand = ResolveReloadCommand(proxy, new NxDeployHost { Host = "local", OperatingSystem = "windows" });
            if (!string.IsNullOrWhiteSpace(reloadCommand))
                ExecuteCommand(new NxDeployHost { Host = "local", OperatingSystem = "windows" }, reloadCommand, TimeSpan.FromMinutes(1), silent: true);
        }
        catch
        {
            if (hadBackup)
                File.Copy(backupPath, configPath, overwrite: true);
            else if (File.Exists(configPath))
                File.Delete(configPath);
            throw;
        }
        finally
        {
            TryDeleteFile(backupPath);
        }
    }

    private static string BuildInstallScript(ResolvedDeployTarget resolved, NxDeployHost host, string tempPath)
    {
        var proxy = resolved.Environment.Proxy!;
        var escapedConfigPath = EscapeForSingleQuotedBash(proxy.ConfigPath!);
        var escapedConfigDir = EscapeForSingleQuotedBash(Path.GetDirectoryName(proxy.ConfigPath!)!.Replace('\\', '/'));
        var escapedBackupPath = EscapeForSingleQuotedBash(proxy.ConfigPath! + ".bak.nx");
        // Backslashes become forward slashes so that a Windows-style temp path still works in
        // bash.
        var escapedTempPath = EscapeForSingleQuotedBash(tempPath.Replace('\\', '/'));
        var sudoPrefix = proxy.UseSudo ? "sudo " : string.Empty;
        var testCommand = ResolveTestCommand(proxy, host);
        var reloadCommand = ResolveReloadCommand(proxy, host);

        var lines = new List<string>
        {
            "set -e",
            "had_backup=0",
            "config_path='" + escapedConfigPath + "'",
            "config_dir='" + escapedConfigDir + "'",
            "temp_path='" + escapedTempPath + "'",
            "backup_path='" + escapedBackupPath + "'",
            $"{sudoPrefix}mkdir -p \"$config_dir\"",
            $"if {sudoPrefix}test -f \"$config_path\"; then {sudoPrefix}cp \"$config_path\" \"$backup_path\"; had_backup=1; fi",
            $"{sudoPrefix}cp \"$temp_path\" \"$config_path\""
        };

        if (!string.IsNullOrWhiteSpace(testCommand))
        {
            // The test runs in a subshell inside "if !", so its "||" chain is grouped and a
            // failure goes to the rollback branch instead of tripping set -e. That branch restores
            // or removes the config, deletes the temp and backup files and exits 1, which makes
            // ExecuteCommand throw.
            lines.Add("if ! ( " + testCommand + " ); then");
            lines.Add("  if [ \"$had_backup\" -eq 1 ]; then");
            lines.Add($"    {sudoPrefix}cp \"$backup_path\" \"$config_path\"");
            lines.Add("  else");
            lines.Add($"    {sudoPrefix}rm -f \"$config_path\"");
            lines.Add("  fi");
            lines.Add($"  {sudoPrefix}rm -f \"$temp_path\" \"$backup_path\"");
            lines.Add("  exit 1");
            lines.Add("fi");
        }

        // The reload runs only after a passing test; under set -e a failing reload ends the script
        // here, with the new config kept in place.
        if (!string.IsNullOrWhiteSpace(reloadCommand))
            lines.Add(reloadCommand);

        lines.Add($"{sudoPrefix}rm -f \"$temp_path\"");
        lines.Add("if [ \"$had_backup\" -eq 1 ]; then");
        lines.Add($"  {sudoPrefix}rm -f \"$backup_path\"");
        lines.Add("fi");

        return string.Join('\n', lines);
    }

    private static string? ResolveTestCommand(NxDeployProxyConfig proxy, NxDeployHost host)
    {
        if (!string.IsNullOrWhiteSpace(proxy.TestCommand))
            return proxy.TestCommand;

        if (!IsLinuxTarget(host) && !(IsLocalHost(host) && OperatingSystem.IsMacOS()))
            return null;

        var sudoPrefix = proxy.UseSudo ? "sudo " : string.Empty;
        return sudoPrefix + "nginx -t 2>/dev/null || " + sudoPrefix + "/usr/sbin/nginx -t";
    }

    private static string? ResolveReloadCommand(NxDeployProxyConfig proxy, NxDeployHost host)
    {
        if (!string.IsNullOrWhiteSpace(proxy.ReloadCommand))
            return proxy.ReloadCommand;

        if (!IsLinuxTarget(host))
            return null;

        var sudoPrefix = proxy.UseSudo ? "sudo " : string.Empty;
        return sudoPrefix + "systemctl reload nginx";
    }

    [ExcludeFromCodeCoverage]
    private static void UploadFile(NxDeployHost host, string localPath, string remotePath)
    {
        var args = new List<string>();
        if (host.Port.HasValue)
        {
            args.Add("-P");
            args.Add(host.Port.Value.ToString());
        }

        args.Add(localPath);
        args.Add($"{BuildRemoteAuthority(host)}:{remotePath}");
        var result = Shell.Run("scp", args.ToArray(), silent: true, timeout: TimeSpan.FromMinutes(2));
        if (result.ExitCode != 0)
            throw new InvalidOperationException(result.Error.Trim().Length > 0 ? result.Error.Trim() : result.Output.Trim());
    }

    [ExcludeFromCodeCoverage]
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    [ExcludeFromCodeCoverage]
    private static Nx.Engine.ProcessResult ExecuteCommand(NxDeployHost host, string command, TimeSpan timeout, bool silent)
    {
        if (IsLocalHost(host))
        {
            var (fileName, arguments) = BuildLocalShellArguments(command);
            var localResult = Shell.Run(fileName, arguments, silent: silent, timeout: timeout);
            if (localResult.ExitCode != 0)
                throw new InvalidOperationException(localResult.Error.Trim().Length > 0 ? localResult.Error.Trim() : localResult.Output.Trim());
            return localResult;
        }

        var sshArguments = BuildSshArguments(host, command);
        var remoteResult = Shell.Run("ssh", sshArguments.ToArray(), silent: silent, timeout: timeout);
        if (remoteResult.ExitCode != 0)
            throw new InvalidOperationException(remoteResult.Error.Trim().Length > 0 ? remoteResult.Error.Trim() : remoteResult.Output.Trim());
        return remoteResult;
    }

    private static List<string> BuildSshArguments(NxDeployHost host, string remoteCommand)
    {
        var args = new List<string>();
        if (host.Port.HasValue)
        {
            args.Add("-p");
            args.Add(host.Port.Value.ToString());
        }

        args.Add(BuildRemoteAuthority(host));
        args.Add(remoteCommand);
        return args;
    }

    private static (string FileName, string[] Arguments) BuildLocalShellArguments(string command)
    {
        if (OperatingSystem.IsWindows())
            return ("powershell", ["-NoProfile", "-Command", command]);

        // -l starts a login shell, so the user's profile settings such as PATH apply to the
        // command.
        return ("bash", ["-lc", command]);
    }

    private static string BuildRemoteAuthority(NxDeployHost host)
    {
        return string.IsNullOrWhiteSpace(host.User)
            ? host.Host.Trim()
            : host.User!.Trim() + "@" + host.Host.Trim();
    }

    private static bool IsLocalHost(NxDeployHost host)
    {
        return string.IsNullOrWhiteSpace(host.Host)
            || string.Equals(host.Host, "local", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLinuxTarget(NxDeployHost host)
    {
        return string.IsNullOrWhiteSpace(host.OperatingSystem)
            ? !IsLocalHost(host) || OperatingSystem.IsLinux()
            : IsLinuxLabel(host.OperatingSystem);
    }

    private static bool IsLinuxLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // The label is trimmed and lowercased, so " Ubuntu " matches; any name not in this list,
        // such as "fedora", does not.
        return value.Trim().ToLowerInvariant() switch
        {
            "linux" or "rocky" or "ubuntu" or "debian" or "centos" or "rhel" or "sles" or "almalinux" => true,
            _ => false
        };
    }

    private static string GetCurrentOsLabel()
    {
        if (OperatingSystem.IsMacOS())
            return "macos";
        if (OperatingSystem.IsWindows())
            return "windows";
        // Any OS that is neither macOS nor Windows is reported as "linux".
        return "linux";
    }

    private static string Normalize(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();

        return "unknown";
    }

    private static string DescribeHost(NxDeployHost host)
    {
        if (IsLocalHost(host))
            return "local (" + (host.OperatingSystem ?? GetCurrentOsLabel()) + ")";

        var authority = string.IsNullOrWhiteSpace(host.User)
            ? host.Host
            : host.User + "@" + host.Host;

        return host.Port.HasValue
            ? $"{authority}:{host.Port}"
            : authority;
    }

    private static string EscapeForSingleQuotedBash(string value)
    {
        // Closes the quote, adds a double-quoted single quote and reopens it, so the result is
        // valid only inside single quotes.
        return value.Replace("'", "'\"'\"'");
    }

    private static string SanitizeToken(string value)
    {
        // Every character that is not a letter or digit becomes an underscore and letters are
        // lowercased. Only leading and trailing underscores are trimmed, so "a--b" gives "a__b"
        // and "--" gives an empty string.
        return new string(value.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_').ToArray()).Trim('_');
    }
}

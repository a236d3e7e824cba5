using Spectre.Console;
using Nx.Engine;

namespace Nx.Deploy;

/// <summary>
/// Deploys an ASP.NET app as a systemd service: dotnet publish, a copy to
/// &lt;appRoot&gt;/releases/&lt;id&gt;, the current link flipped to it, and systemctl restart. Hosts are
/// reached over ssh, or run locally for transport=local.
/// </summary>
internal static class AspNetServiceDeployer
{
    /// <summary>
    /// One client is shared by all health checks. Each request gives up after 10 s, which surfaces
    /// as a TaskCanceledException that is caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Collects every problem instead of stopping at the first, and an empty list means the
    /// configuration passed. Hosts are required only with requireHosts and a non-local transport.
    /// </summary>
    public static IReadOnlyList<string> ValidateConfiguration(ResolvedDeployTarget resolved, bool requireHosts)
    {
        List<string> issues = [];
        var name = $"{resolved.TargetName}/{resolved.EnvironmentName}";
        var environment = resolved.Environment;

        if (!string.Equals(resolved.Target.Kind, "aspnet-service", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"Deploy target '{resolved.TargetName}' 使用了不支持的 kind: {resolved.Target.Kind}");
        }

        var local = string.Equals(environment.Transport, "local", StringComparison.OrdinalIgnoreCase);
        if (!local && !string.Equals(environment.Transport, "ssh", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"Deploy target '{name}' 的 transport 仅支持 ssh 或 local。");
        }

        if (requireHosts && !local && environment.Hosts.Count == 0)
        {
            issues.Add($"Deploy target '{name}' 未配置 hosts。");
        }

        if (string.IsNullOrWhiteSpace(environment.AppRoot))
        {
            issues.Add($"Deploy target '{name}' 缺少 appRoot。");
        }

        if (string.IsNullOrWhiteSpace(resolved.Target.ProjectPath))
        {
            issues.Add($"Deploy target '{resolved.TargetName}' 缺少 project 配置。");
        }

        foreach (var host in environment.Hosts)
        {
            if (string.IsNullOrWhiteSpace(host.Host))
            {
                issues.Add($"Deploy target '{name}' 存在空的 host 配置。");
            }

            if (!string.IsNullOrWhiteSpace(host.OperatingSystem) && !DockerComposeDeployer.IsLinuxLabel(host.OperatingSystem))
            {
                issues.Add($"Deploy target '{name}' 当前仅支持部署到 Linux 主机。");
            }
        }

        return issues;
    }

    /// <summary>Refuses to deploy from a working tree with changes; --ignore-git skips this check.</summary>
    public static void EnsureGitIsClean(NxContext context)
    {
        var result = Shell.Run("git", ["status", "--porcelain"], context.RootDirectory, silent: true, timeout: TimeSpan.FromSeconds(30));
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"无法检查 git 状态: {result.Error.Trim()}（可用 --ignore-git 跳过）");
        }

        // Porcelain output has one line per changed path, so any line means a dirty tree. At most
        // 10 lines are listed in the error.
        var changes = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (changes.Length > 0)
        {
            throw new InvalidOperationException(
                $"工作区有未提交的改动，拒绝部署（可用 --ignore-git 跳过）:\n{string.Join("\n", changes.Take(10).Select(line => line.TrimEnd()))}");
        }
    }

    public static DeployBuildResult BuildRelease(NxContext context, ResolvedDeployTarget resolved, bool dryRun)
    {
        // Relative paths resolve against the repository root; absolute paths are kept as they are.
        var projectPath = Path.GetFullPath(resolved.Target.ProjectPath, context.RootDirectory);
        if (!File.Exists(projectPath))
        {
            throw new FileNotFoundException($"Deploy project not found: {projectPath}");
        }

        var releaseId = DockerComposeDeployer.CreateReleaseId(context.RootDirectory);
        var artifactRoot = Path.GetFullPath(resolved.Target.ArtifactRoot, context.RootDirectory);
        var publishDirectory = Path.Combine(artifactRoot, resolved.EnvironmentName, releaseId, "publish");
        // The directory is created even in dry-run, because the metadata file is still written
        // into it below.
        Directory.CreateDirectory(publishDirectory);

        string[] publishArgs = ["publish", projectPath, "-c", resolved.Environment.Configuration, "-o", publishDirectory, "/p:UseAppHost=false"];
        if (dryRun)
        {
            AnsiConsole.MarkupLine("[grey]dry-run: dotnet " + string.Join(" ", publishArgs).EscapeMarkup() + "[/]");
        }
        else
        {
            var result = Shell.Run("dotnet", publishArgs, context.RootDirectory, false, true, TimeSpan.FromMinutes(10), null, true);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException($"dotnet publish failed with exit code {result.ExitCode}.");
            }
        }

        // Nothing is published in dry-run, so the literal "dry-run" takes the place of the content
        // hash.
        var hash = dryRun ? "dry-run" : DeployMetadataManager.ComputeDirectoryHash(publishDirectory);
        var metadata = DeployMetadataManager.Create(context, resolved.TargetName, resolved.EnvironmentName, resolved.Target.ProjectPath, hash, releaseId);
        DeployMetadataManager.Write(publishDirectory, metadata);
        return new DeployBuildResult(publishDirectory, metadata, releaseId);
    }

    public static async Task DeployAsync(NxContext context, ResolvedDeployTarget resolved, DeployBuildResult build, bool allowDowngrade, bool force, bool dryRun)
    {
        // Trailing slashes are trimmed, so "/srv/app/" and "/srv/app" both give
        // "/srv/app/releases/<id>".
        var appRoot = resolved.Environment.AppRoot.TrimEnd('/');
        var releaseDirectory = $"{appRoot}/releases/{build.ReleaseId}";
        var unit = ResolveUnit(resolved);

        // Hosts are deployed one after another. An exception on one host stops the rest, and hosts
        // already done keep the new release.
        foreach (var host in ResolveHosts(resolved))
        {
            var status = GetHostStatus(resolved, host);
            var decision = DeployMetadataManager.Compare(build.Metadata, status.Metadata);
            if (decision.Kind == DeployChangeKind.NoChange && !force)
            {
                AnsiConsole.MarkupLine($"[yellow]跳过 {DescribeHost(host).EscapeMarkup()}:[/] {decision.Description.EscapeMarkup()}");
                continue;
            }

            // --force does not bypass this check; only --allow-downgrade does.
            if (decision.Kind == DeployChangeKind.Downgrade && !allowDowngrade)
            {
                throw new InvalidOperationException($"{DescribeHost(host)} 将被降级 ({decision.Description})，如确需降级请加 --allow-downgrade。");
            }

            await Task.Yield();
            AnsiConsole.MarkupLine($"[blue]部署 {DescribeHost(host).EscapeMarkup()}:[/] {decision.Description.EscapeMarkup()}");

            // The release is created and filled before the link is switched, so current never
            // points at a partly copied release.
            Execute(host, $"mkdir -p '{Quote(releaseDirectory)}'", dryRun);
            CopyRelease(context, host, build.PublishDirectory, releaseDirectory, dryRun);

            // set -e stops the script at the first failing step. A real directory named current is
            // moved aside, because ln -sfn would otherwise create the link inside it. The link is
            // relative, so it resolves under appRoot.
            var script =
$"set -e\ncd '{Quote(appRoot)}'\n" +
$"if [ -L 'current' ] || [ -f 'current' ]; then\n" +
$"  rm -f 'current'\n" +
$"elif [ -d 'current' ]; then\n" +
$"  mv 'current' 'current.backup.'$(date +%s)\n" +
$"fi\n" +
$"ln -sfn 'releases/{Quote(build.ReleaseId)}' 'current'\n" +
$"systemctl restart '{Quote(unit)}'";
            Execute(host, script, dryRun);
        }
    }

    public static IReadOnlyList<DeployHostStatus> GetHostStatuses(ResolvedDeployTarget resolved) =>
        ResolveHosts(resolved).Select(host => GetHostStatus(resolved, host)).ToList();

    /// <summary>GETs the URL every 2 s for up to 60 s; the first 2xx passes, else the last status or error is thrown.</summary>
    public static async Task WaitForPublicHealthCheckAsync(string url)
    {
        // The deadline is checked after each attempt, so at least one request is always made. The
        // wait can reach about 70 s: 60 s plus one 10 s request timeout.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        string last;
        while (true)
        {
            try
            {
                using var response = await Http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    AnsiConsole.MarkupLine($"[green]健康检查通过: {url.EscapeMarkup()} 返回 {(int)response.StatusCode}[/]");
                    return;
                }
                last = $"HTTP {(int)response.StatusCode}";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only request failures and timeouts are retried; any other exception ends the
                // wait at once.
                last = ex.Message;
            }

            if (DateTime.UtcNow >= deadline) break;
            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        throw new InvalidOperationException($"健康检查失败: {url} ({last})");
    }

    private static DeployHostStatus GetHostStatus(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        try
        {
            var appRoot = resolved.Environment.AppRoot.TrimEnd('/');
            // "|| true" keeps an inactive unit, a missing link or a missing file from making
            // Execute throw. The state and the link then come out as "unknown" and null.
            var state = Execute(host, $"systemctl is-active '{Quote(ResolveUnit(resolved))}' || true", dryRun: false, silent: true).Output.Trim();
            var release = Execute(host, $"readlink '{Quote(appRoot)}/current' 2>/dev/null || true", dryRun: false, silent: true).Output.Trim();
            var metadata = DeployMetadataManager.TryReadFromJson(
                Execute(host, $"cat '{Quote(appRoot)}/current/{DeployMetadataManager.FileName}' 2>/dev/null || true", dryRun: false, silent: true).Output);
            var runtime = Execute(host, "dotnet --list-runtimes 2>/dev/null || true", dryRun: false, silent: true).Output
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault(line => line.StartsWith("Microsoft.AspNetCore.App ", StringComparison.Ordinal));
            // Drops the install path; for example, "Microsoft.AspNetCore.App <ver>
            // [/usr/share/dotnet/shared/Microsoft.AspNetCore.App]" becomes
            // "Microsoft.AspNetCore.App <ver>".
            if (runtime != null && runtime.Contains(" [")) runtime = runtime[..runtime.IndexOf(" [", StringComparison.Ordinal)];

            return new DeployHostStatus(DescribeHost(host), string.IsNullOrWhiteSpace(state) ? "unknown" : state,
                string.IsNullOrWhiteSpace(release) ? null : release, metadata, runtime, null, null);
        }
        catch (Exception exception)
        {
            // Any failure becomes an "unknown" status that carries the message, so one unreachable
            // host does not stop the status list.
            return new DeployHostStatus(DescribeHost(host), "unknown", null, null, null, exception.Message, null);
        }
    }

    /// <summary>
    /// A local transport with no hosts gets a single host named "local". Otherwise the configured
    /// list is used, and it may be empty.
    /// </summary>
    private static IReadOnlyList<NxDeployHost> ResolveHosts(ResolvedDeployTarget resolved) =>
        resolved.Environment.Hosts.Count == 0 && string.Equals(resolved.Environment.Transport, "local", StringComparison.OrdinalIgnoreCase)
            ? [new NxDeployHost { Host = "local" }]
            : resolved.Environment.Hosts;

    private static string ResolveUnit(ResolvedDeployTarget resolved) =>
        string.IsNullOrWhiteSpace(resolved.Environment.ServiceName) ? resolved.TargetName : resolved.Environment.ServiceName.Trim();

    private static bool IsLocal(NxDeployHost host) =>
        string.IsNullOrWhiteSpace(host.Host) || string.Equals(host.Host.Trim(), "local", StringComparison.OrdinalIgnoreCase);

    private static void CopyRelease(NxContext context, NxDeployHost host, string publishDirectory, string releaseDirectory, bool dryRun)
    {
        if (!IsLocal(host))
        {
            DockerComposeDeployer.RsyncDirectory(context, host, publishDirectory, $"{releaseDirectory}/", dryRun, delete: true);
        }
        else if (dryRun)
        {
            AnsiConsole.MarkupLine($"[grey]dry-run: copy {publishDirectory.EscapeMarkup()} → {releaseDirectory.EscapeMarkup()}[/]");
        }
        else
        {
            DockerComposeDeployer.CopyDirectory(publishDirectory, releaseDirectory);
        }
    }

    /// <summary>Runs a script with bash on a local host or over ssh; a non-zero exit throws with its output.</summary>
    private static ProcessResult Execute(NxDeployHost host, string script, bool dryRun, bool silent = true)
    {
        // Over ssh the whole script is a single argument run by the remote shell, and -p is added
        // only when a port is set.
        var (file, args) = IsLocal(host)
            ? ("bash", new List<string> { "-c", script })
            : ("ssh", host.Port is null ? [Authority(host), script] : ["-p", host.Port.Value.ToString(), Authority(host), script]);
        if (dryRun)
        {
            AnsiConsole.MarkupLine($"[grey]dry-run: {file} {string.Join(" ", args).EscapeMarkup()}[/]");
            return new ProcessResult(0, "", "");
        }

        var result = Shell.Run(file, [.. args], silent: silent, timeout: TimeSpan.FromMinutes(5));
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.Error.Trim().Length > 0 ? result.Error.Trim() : result.Output.Trim());
        }
        return result;
    }

    private static string Authority(NxDeployHost host) => DockerComposeDeployer.BuildRemoteAuthority(host);

    private static string DescribeHost(NxDeployHost host) =>
        IsLocal(host) ? "local" : host.Port is null ? Authority(host) : $"{Authority(host)}:{host.Port.Value}";

    private static string Quote(string value) => DockerComposeDeployer.EscapeForSingleQuotedBash(value);
}

/*
 * Defines the `deploy` command tree: deploy a target, and the `list`, `status`, `proxy-config` and
 * `proxy-sync` subcommands. Every handler first turns a target name and an optional environment
 * into a `ResolvedDeployTarget` through `ResolveTarget`. It then validates the pair with
 * `GetValidationErrors`. It hands the work to `DockerComposeDeployer` or `AspNetServiceDeployer`,
 * chosen by the target's kind, and to `ReverseProxyManager` for nginx. Each runner catches every
 * exception, prints the message in red and returns exit code 1. On success it returns 0. The only
 * shared state is the static `HttpClient`, which the status health probe uses.
 */
using System.CommandLine;
using System.Diagnostics.CodeAnalysis;
using Nx.Deploy;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

public static class DeployCommand
{
    /// <summary>
    /// Shared across all status calls so repeated probes reuse one client. The 10-second timeout
    /// bounds how long `status` can hang on an unreachable health URL; a timeout surfaces as an
    /// exception that `CheckHealthAsync` turns into a failure message.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Builds the root `deploy` command, wires its options to `RunDeployAsync` and attaches the
    /// four subcommands. The same context is captured by every handler.
    /// </summary>
    public static Command Create(NxContext context)
    {
        var command = new Command("deploy", "部署网站和服务到已配置环境");

        // The default value of null makes the target optional, so a bare `deploy` reaches
        // `RunDeployAsync` with no target, which prints the target list instead of failing
        // parsing.
        var targetArg = new Argument<string>(
            name: "target",
            getDefaultValue: () => null!,
            description: "deployTargets 中的目标名称");

        var environmentOption = new Option<string>(new[] { "--env", "-e" }, "环境名称");
        var dryRunOption = new Option<bool>("--dry-run", "仅显示部署动作，不执行");
        var forceOption = new Option<bool>("--force", "即使版本和构建相同也强制重部署");
        var allowDowngradeOption = new Option<bool>("--allow-downgrade", "允许部署更低版本");
        var ignoreGitOption = new Option<bool>("--ignore-git", "忽略未提交的 Git 更改");
        var syncProxyOption = new Option<bool>("--sync-proxy", "部署完成后同步反向代理配置");

        var strategyOption = new Option<string>(
            new[] { "--strategy" },
            "部署策略: full、package、restart");

        var fastOption = new Option<bool>(
            "--fast",
            "等价于 --strategy package，用于 Docker compose 快部署");

        command.AddArgument(targetArg);
        command.AddOption(environmentOption);
        command.AddOption(dryRunOption);
        command.AddOption(forceOption);
        command.AddOption(allowDowngradeOption);
        command.AddOption(ignoreGitOption);
        command.AddOption(syncProxyOption);
        command.AddOption(strategyOption);
        command.AddOption(fastOption);
        command.AddCommand(CreateListCommand(context));
        command.AddCommand(CreateStatusCommand(context));
        command.AddCommand(CreateProxyConfigCommand(context));
        command.AddCommand(CreateProxySyncCommand(context));

        // Reads every parsed value and stores the runner's 0/1 result as the process exit code
        // rather than throwing.
        command.SetHandler(async invocationContext =>
        {
            var target = invocationContext.ParseResult.GetValueForArgument(targetArg);
            var environment = invocationContext.ParseResult.GetValueForOption(environmentOption);
            var dryRun = invocationContext.ParseResult.GetValueForOption(dryRunOption);
            var force = invocationContext.ParseResult.GetValueForOption(forceOption);
            var allowDowngrade = invocationContext.ParseResult.GetValueForOption(allowDowngradeOption);
            var ignoreGit = invocationContext.ParseResult.GetValueForOption(ignoreGitOption);
            var syncProxy = invocationContext.ParseResult.GetValueForOption(syncProxyOption);
            var strategy = invocationContext.ParseResult.GetValueForOption(strategyOption);
            var fast = invocationContext.ParseResult.GetValueForOption(fastOption);
            invocationContext.ExitCode = await RunDeployAsync(
                context, target, environment, dryRun, force, allowDowngrade, ignoreGit, syncProxy, strategy, fast);
        });

        return command;
    }

    [ExcludeFromCodeCoverage(Justification = "End-to-end deploy orchestration: git checks, build/deploy via SSH/Docker, proxy sync, health checks — real process/network IO (target resolution/validation covered separately).")]
    private static async Task<int> RunDeployAsync(
        NxContext context,
        string? target,
        string? env,
        bool dryRun,
        bool force,
        bool allowDowngrade,
        bool ignoreGit,
        bool syncProxy,
        string? strategy,
        bool fast)
    {
        // A missing or blank target is not an error: it lists the targets and succeeds.
        if (string.IsNullOrWhiteSpace(target))
        {
            WriteDeployTargetList(context);
            return 0;
        }

        try
        {
            var resolved = ResolveTarget(context, target, env);
            // `requireHosts: true` makes a missing host configuration fatal here, whereas `status`
            // and the proxy commands only warn about it.
            ThrowIfInvalid(resolved, requireHosts: true);

            // A dry run never touches the working tree, so the Git cleanliness check is skipped
            // along with `--ignore-git`.
            if (!ignoreGit && !dryRun)
                AspNetServiceDeployer.EnsureGitIsClean(context);

            if (IsDockerComposeTarget(resolved))
            {
                // Strategy resolution combines the config, `--strategy` and `--fast`. The build
                // receives the resolved strategy so it only produces what that strategy deploys.
                var dockerStrategy = DockerComposeDeployer.ResolveStrategy(resolved, strategy, fast);
                var dockerBuild = DockerComposeDeployer.BuildRelease(context, resolved, dockerStrategy, dryRun);
                WriteLocalBuildSummary(resolved, dockerBuild);
                await DockerComposeDeployer.DeployAsync(
                    context,
                    resolved,
                    dockerBuild,
                    dockerStrategy,
                    force,
                    dryRun);
            }
            else
            {
                // Strategy flags are rejected for non-Docker targets rather than silently ignored.
                // The error is raised before any build starts.
                if (!string.IsNullOrWhiteSpace(strategy) || fast)
                    throw new InvalidOperationException("--strategy/--fast 仅适用于 kind=docker-compose 的 deploy target。");

                var build = AspNetServiceDeployer.BuildRelease(context, resolved, dryRun);
                WriteLocalBuildSummary(resolved, build);
                // Only this path receives `allowDowngrade`. The Docker path takes just `force` and
                // `dryRun`.
                await AspNetServiceDeployer.DeployAsync(
                    context,
                    resolved,
                    build,
                    allowDowngrade,
                    force,
                    dryRun);
            }

            // Proxy sync runs after the app deploy. A deploy failure therefore leaves the proxy
            // untouched, because the exception skips this line.
            if (syncProxy)
                ReverseProxyManager.SyncConfig(resolved, dryRun);

            // The public health wait only makes sense after a real deploy, so dry runs skip it
            // even when a URL is configured.
            if (!string.IsNullOrWhiteSpace(resolved.Environment.HealthCheckUrl) && !dryRun)
                await AspNetServiceDeployer.WaitForPublicHealthCheckAsync(resolved.Environment.HealthCheckUrl);

            if (dryRun)
                AnsiConsole.MarkupLine("[yellow]dry-run 模式未执行实际部署。[/]");
            else
                AnsiConsole.MarkupLine($"[green]部署完成:[/] {resolved.TargetName}/{resolved.EnvironmentName}");

            return 0;
        }
        catch (Exception ex)
        {
            // Exception text is escaped because Spectre would otherwise parse any square brackets
            // in it as markup and could throw while printing the error.
            AnsiConsole.MarkupLine($"[red]{ex.Message.EscapeMarkup()}[/]");
            return 1;
        }
    }

    /// <summary>
    /// Registers `list`, which prints the same table a bare `deploy` prints.
    /// </summary>
    private static Command CreateListCommand(NxContext context)
    {
        var command = new Command("list", "列出所有已配置的部署目标");
        command.SetHandler(() =>
        {
            WriteDeployTargetList(context);
        });
        return command;
    }

    /// <summary>
    /// Registers `status`. Unlike the root command, its target argument has no default, so omitting
    /// it is a parse error.
    /// </summary>
    private static Command CreateStatusCommand(NxContext context)
    {
        var command = new Command("status", "查看部署目标当前状态");
        var targetArg = new Argument<string>("target", "deployTargets 中的目标名称");
        var environmentOption = new Option<string>(new[] { "--env", "-e" }, "环境名称");

        command.AddArgument(targetArg);
        command.AddOption(environmentOption);

        command.SetHandler(async invocationContext =>
        {
            var target = invocationContext.ParseResult.GetValueForArgument(targetArg);
            var environment = invocationContext.ParseResult.GetValueForOption(environmentOption);
            invocationContext.ExitCode = await RunStatusAsync(context, target, environment);
        });

        return command;
    }

    [ExcludeFromCodeCoverage(Justification = "Queries remote host/proxy status over SSH and runs HTTP health checks — real process/network IO (validation/summary helpers covered separately).")]
    private static async Task<int> RunStatusAsync(NxContext context, string target, string? env)
    {
        try
        {
            var resolved = ResolveTarget(context, target, env);
            WriteResolvedTargetHeader(resolved);
            // `requireHosts: false` means missing hosts are not reported as a config hint here;
            // the branch below explains that case instead.
            foreach (var error in GetValidationErrors(resolved, requireHosts: false))
                AnsiConsole.MarkupLine($"[yellow]配置提示:[/] {error.EscapeMarkup()}");

            // Remote status is only queried when there is somewhere to run commands: a local
            // transport, or at least one host.
            if (HasExecutionHosts(resolved))
            {
                // The status source follows the same kind switch as deploy, so both kinds fill the
                // same `DeployHostStatus` rows.
                var statuses = IsDockerComposeTarget(resolved)
                    ? DockerComposeDeployer.GetHostStatuses(resolved)
                    : AspNetServiceDeployer.GetHostStatuses(resolved);
                WriteStatusTable(statuses);
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]当前环境未配置 hosts，无法检查远端状态。[/]");
            }

            // The proxy section appears only when a proxy is configured. It is queried only when
            // the proxy resolves to inspectable hosts; otherwise a hint is printed.
            if (ReverseProxyManager.HasProxy(resolved))
            {
                if (ReverseProxyManager.HasInspectableHosts(resolved))
                {
                    var proxyStatuses = ReverseProxyManager.GetHostStatuses(resolved);
                    WriteProxyStatusTable(proxyStatuses);
                }
                else
                {
                    AnsiConsole.MarkupLine("[yellow]当前 proxy 未解析到可检查的主机。[/]");
                }
            }

            if (!string.IsNullOrWhiteSpace(resolved.Environment.HealthCheckUrl))
            {
                // `CheckHealthAsync` never throws, so a failing health URL shows as a yellow line
                // and `status` still exits 0.
                var check = await CheckHealthAsync(resolved.Environment.HealthCheckUrl);
                var color = check.Success ? "green" : "yellow";
                AnsiConsole.MarkupLine($"[{color}]公共健康检查:[/] {check.Message.EscapeMarkup()}");
            }

            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]{ex.Message.EscapeMarkup()}[/]");
            return 1;
        }
    }

    /// <summary>
    /// Registers `proxy-config`, which only prints the rendered nginx config.
    /// </summary>
    private static Command CreateProxyConfigCommand(NxContext context)
    {
        var command = new Command("proxy-config", "渲染当前部署目标的 nginx 反向代理配置");
        var targetArg = new Argument<string>("target", "deployTargets 中的目标名称");
        var environmentOption = new Option<string>(new[] { "--env", "-e" }, "环境名称");

        command.AddArgument(targetArg);
        command.AddOption(environmentOption);

        command.SetHandler(invocationContext =>
        {
            var target = invocationContext.ParseResult.GetValueForArgument(targetArg);
            var environment = invocationContext.ParseResult.GetValueForOption(environmentOption);
            invocationContext.ExitCode = RunProxyConfig(context, target, environment);
        });

        return command;
    }

    [ExcludeFromCodeCoverage(Justification = "Renders nginx config and writes it to the console (validation/summary helpers covered separately).")]
    private static int RunProxyConfig(NxContext context, string target, string? env)
    {
        try
        {
            var resolved = ResolveTarget(context, target, env);
            // Only errors whose text mentions proxy, publicOrigin or listenUrl block rendering.
            // App-side problems, such as missing hosts, do not prevent printing the proxy config.
            // The filter depends on the wording of the validators' messages.
            var errors = GetValidationErrors(resolved, requireHosts: false)
                .Where(error =>
                    error.Contains("proxy", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("publicOrigin", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("listenUrl", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (errors.Length > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

            // Rendering happens before the header is written, so a render failure prints only the
            // red error and no partial header.
            var config = ReverseProxyManager.RenderNginxConfig(resolved);
            WriteResolvedTargetHeader(resolved);
            AnsiConsole.Write(new Rule("[yellow]nginx[/]").LeftJustified());
            // Written with `Console.WriteLine` rather than `AnsiConsole`, so the config text is
            // printed verbatim and not parsed as Spectre markup.
            Console.WriteLine(config);
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]{ex.Message.EscapeMarkup()}[/]");
            return 1;
        }
    }

    /// <summary>
    /// Registers `proxy-sync` with its own `--dry-run`, independent of the root command's.
    /// </summary>
    private static Command CreateProxySyncCommand(NxContext context)
    {
        var command = new Command("proxy-sync", "同步当前部署目标的 nginx 反向代理配置");
        var targetArg = new Argument<string>("target", "deployTargets 中的目标名称");
        var environmentOption = new Option<string>(new[] { "--env", "-e" }, "环境名称");
        var dryRunOption = new Option<bool>("--dry-run", "仅显示代理同步动作，不执行");

        command.AddArgument(targetArg);
        command.AddOption(environmentOption);
        command.AddOption(dryRunOption);

        command.SetHandler(invocationContext =>
        {
            var target = invocationContext.ParseResult.GetValueForArgument(targetArg);
            var environment = invocationContext.ParseResult.GetValueForOption(environmentOption);
            var dryRun = invocationContext.ParseResult.GetValueForOption(dryRunOption);
            invocationContext.ExitCode = RunProxySync(context, target, environment, dryRun);
        });

        return command;
    }

    [ExcludeFromCodeCoverage(Justification = "Syncs nginx proxy config to remote hosts over SSH — real process IO (validation/summary helpers covered separately).")]
    private static int RunProxySync(NxContext context, string target, string? env, bool dryRun)
    {
        try
        {
            var resolved = ResolveTarget(context, target, env);
            var errors = GetValidationErrors(resolved, requireHosts: false)
                .Where(error =>
                    error.Contains("proxy", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("publicOrigin", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("listenUrl", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (errors.Length > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

            WriteResolvedTargetHeader(resolved);
            // Dry-run handling is delegated to `ReverseProxyManager`. This method only changes the
            // final message.
            ReverseProxyManager.SyncConfig(resolved, dryRun);
            if (dryRun)
                AnsiConsole.MarkupLine("[yellow]dry-run 模式未执行实际 proxy 同步。[/]");
            else
                AnsiConsole.MarkupLine($"[green]proxy 已同步:[/] {resolved.TargetName}/{resolved.EnvironmentName}");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]{ex.Message.EscapeMarkup()}[/]");
            return 1;
        }
    }

    /// <summary>
    /// Resolves the environment in this order: an explicit `--env`, then the target's
    /// `DefaultEnvironment`, then the sole environment when exactly one exists. Otherwise it throws
    /// asking for `--env`. For example, with no `--env`, no default and environments {staging}, the
    /// result is staging; with {staging, prod} it throws. Both lookups ignore case, and the
    /// returned names use the configured key's casing.
    /// </summary>
    internal static ResolvedDeployTarget ResolveTarget(NxContext context, string targetName, string? environmentName)
    {
        var entry = context.Config.DeployTargets.FirstOrDefault(entry =>
            string.Equals(entry.Key, targetName, StringComparison.OrdinalIgnoreCase));
        // A miss is detected by checking the returned entry's key for blank, not by a null check
        // on the entry.
        if (string.IsNullOrWhiteSpace(entry.Key))
            throw new InvalidOperationException($"Unknown deploy target '{targetName}'.");

        var target = entry.Value;
        var resolvedEnvironmentName = environmentName;
        if (string.IsNullOrWhiteSpace(resolvedEnvironmentName))
            resolvedEnvironmentName = target.DefaultEnvironment;
        if (string.IsNullOrWhiteSpace(resolvedEnvironmentName) && target.Environments.Count == 1)
            resolvedEnvironmentName = target.Environments.Keys.First();
        if (string.IsNullOrWhiteSpace(resolvedEnvironmentName))
            throw new InvalidOperationException($"Deploy target '{entry.Key}' 有多个环境，请通过 --env 指定。");

        var environmentEntry = target.Environments.FirstOrDefault(item =>
            string.Equals(item.Key, resolvedEnvironmentName, StringComparison.OrdinalIgnoreCase));
        // This also catches a `DefaultEnvironment` that names an environment the target does not
        // define.
        if (string.IsNullOrWhiteSpace(environmentEntry.Key))
            throw new InvalidOperationException($"Deploy target '{entry.Key}' 未配置环境 '{resolvedEnvironmentName}'.");

        return new ResolvedDeployTarget(entry.Key, environmentEntry.Key, target, environmentEntry.Value);
    }

    [ExcludeFromCodeCoverage]
    private static void WriteDeployTargetList(NxContext context)
    {
        if (context.Config.DeployTargets.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]当前仓库没有配置 deployTargets。[/]");
            return;
        }

        var table = new Table().Border(TableBorder.Rounded);
        table.AddColumn("Target");
        table.AddColumn("Kind");
        table.AddColumn("Environment");
        table.AddColumn("Transport");
        table.AddColumn("App Hosts");
        table.AddColumn("Proxy");
        table.AddColumn("Status");

        foreach (var targetEntry in context.Config.DeployTargets.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            var target = targetEntry.Value;
            foreach (var environmentEntry in target.Environments.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                var resolved = new ResolvedDeployTarget(targetEntry.Key, environmentEntry.Key, target, environmentEntry.Value);
                // The status column uses the strict `requireHosts: true` check. "Ready" therefore
                // means that `deploy` would pass validation for this pair.
                var status = GetValidationErrors(resolved, requireHosts: true).Count == 0
                    ? "[green]Ready[/]"
                    : "[yellow]Needs config[/]";
                var environmentLabel = FormatEnvironmentName(target, environmentEntry.Key);
                var appHostSummary = DescribeExecutionHosts(environmentEntry.Value);
                var proxySummary = DescribeProxySummary(environmentEntry.Value);
                // Cells are passed as markup strings. That is what lets the `(default)` label and
                // the status colours render, so values containing square brackets would be read as
                // markup.
                table.AddRow(targetEntry.Key, target.Kind, environmentLabel, environmentEntry.Value.Transport, appHostSummary, proxySummary, status);
            }
        }

        AnsiConsole.Write(table);
    }

    [ExcludeFromCodeCoverage]
    private static void WriteResolvedTargetHeader(ResolvedDeployTarget resolved)
    {
        // Uses the display name when one is set, otherwise the config key.
        var label = resolved.Target.DisplayName ?? resolved.TargetName;
        AnsiConsole.Write(new Rule($"[yellow]{label} · {resolved.EnvironmentName}[/]").LeftJustified());
        if (!string.IsNullOrWhiteSpace(resolved.Environment.PublicOrigin))
            AnsiConsole.MarkupLine($"[grey]Public Origin:[/] {resolved.Environment.PublicOrigin.EscapeMarkup()}");
        if (!string.IsNullOrWhiteSpace(resolved.Environment.ListenUrl))
            AnsiConsole.MarkupLine($"[grey]Listen URL:[/] {resolved.Environment.ListenUrl.EscapeMarkup()}");
        AnsiConsole.MarkupLine($"[grey]Transport:[/] {resolved.Environment.Transport}");
        AnsiConsole.MarkupLine($"[grey]App Hosts:[/] {DescribeExecutionHosts(resolved.Environment)}");
        var proxySummary = DescribeProxySummary(resolved.Environment);
        // `DescribeProxySummary` returns "-" when no proxy is configured, so the Proxy line is
        // left out in that case.
        if (!StringComparer.Ordinal.Equals(proxySummary, "-"))
            AnsiConsole.MarkupLine($"[grey]Proxy:[/] {proxySummary}");
    }

    [ExcludeFromCodeCoverage]
    private static void WriteStatusTable(IReadOnlyList<DeployHostStatus> statuses)
    {
        AnsiConsole.Write(new Rule("[yellow]app[/]").LeftJustified());
        var table = new Table().Border(TableBorder.Rounded);
        table.AddColumn("Host");
        table.AddColumn("Service");
        table.AddColumn("Release");
        table.AddColumn("Version");
        table.AddColumn("Git");
        table.AddColumn("Runtime");
        table.AddColumn("Note");

        foreach (var status in statuses)
        {
            table.AddRow(
                (status.Host ?? "-").EscapeMarkup(),
                (status.ServiceState ?? "-").EscapeMarkup(),
                (status.Metadata?.ReleaseId ?? status.ActiveReleasePath ?? "-").EscapeMarkup(),
                (status.Metadata?.DisplayVersion ?? "-").EscapeMarkup(),
                (status.Metadata?.GitShortSha ?? "-").EscapeMarkup(),
                (status.RuntimeLine ?? "-").EscapeMarkup(),
                (status.Error ?? "-").EscapeMarkup());
        }

        AnsiConsole.Write(table);
    }

    [ExcludeFromCodeCoverage]
    private static void WriteProxyStatusTable(IReadOnlyList<DeployProxyHostStatus> statuses)
    {
        AnsiConsole.Write(new Rule("[yellow]proxy[/]").LeftJustified());
        var table = new Table().Border(TableBorder.Rounded);
        table.AddColumn("Host");
        table.AddColumn("Service");
        table.AddColumn("Version");
        table.AddColumn("Config");
        table.AddColumn("State");
        table.AddColumn("Note");

        foreach (var status in statuses)
        {
            table.AddRow(
                (status.Host ?? "-").EscapeMarkup(),
                (status.ServiceState ?? "-").EscapeMarkup(),
                (status.VersionLine ?? "-").EscapeMarkup(),
                (status.ConfigPath ?? "-").EscapeMarkup(),
                (status.ConfigState ?? "-").EscapeMarkup(),
                (status.Error ?? "-").EscapeMarkup());
        }

        AnsiConsole.Write(table);
    }

    [ExcludeFromCodeCoverage]
    private static async Task<(bool Success, string Message)> CheckHealthAsync(string url)
    {
        try
        {
            using var response = await HttpClient.GetAsync(url);
            return response.IsSuccessStatusCode
                ? (true, $"{url} 返回 {(int)response.StatusCode}")
                : (false, $"{url} 返回 {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, $"{url} 检查失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Collapses every validation error into one exception with one error per line, which the
    /// runner's catch prints as a single red block.
    /// </summary>
    private static void ThrowIfInvalid(ResolvedDeployTarget resolved, bool requireHosts)
    {
        var errors = GetValidationErrors(resolved, requireHosts);
        if (errors.Count == 0)
            return;

        throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    [ExcludeFromCodeCoverage]
    private static void WriteLocalBuildSummary(ResolvedDeployTarget resolved, DeployBuildResult build)
    {
        WriteResolvedTargetHeader(resolved);
        AnsiConsole.MarkupLine($"[grey]Artifact:[/] {build.PublishDirectory}");
        AnsiConsole.MarkupLine($"[grey]Release:[/] {build.ReleaseId}");
        AnsiConsole.MarkupLine($"[grey]Version:[/] {build.Metadata.DisplayVersion}");
        if (!string.IsNullOrWhiteSpace(build.Metadata.GitShortSha))
            AnsiConsole.MarkupLine($"[grey]Git:[/] {build.Metadata.GitShortSha}");
    }

    /// <summary>
    /// Marks the target's default environment, comparing names case-insensitively. For example, a
    /// default of "prod" and a key of "Prod" give "Prod [grey](default)[/]"; the markup is rendered
    /// by the list table.
    /// </summary>
    private static string FormatEnvironmentName(NxDeployTarget target, string environmentName)
    {
        if (!string.Equals(target.DefaultEnvironment, environmentName, StringComparison.OrdinalIgnoreCase))
            return environmentName;

        return $"{environmentName} [grey](default)[/]";
    }

    /// <summary>
    /// Combines the kind-specific app validation with proxy validation, which always runs. The
    /// proxy-only commands filter this combined list by message text.
    /// </summary>
    private static List<string> GetValidationErrors(ResolvedDeployTarget resolved, bool requireHosts)
    {
        var errors = IsDockerComposeTarget(resolved)
            ? DockerComposeDeployer.ValidateConfiguration(resolved, requireHosts).ToList()
            : AspNetServiceDeployer.ValidateConfiguration(resolved, requireHosts).ToList();
        errors.AddRange(ReverseProxyManager.ValidateConfiguration(resolved));
        return errors;
    }

    /// <summary>
    /// Only the kind "docker-compose", matched case-insensitively, takes the Docker path. Any other
    /// kind, including a missing one, is handled by `AspNetServiceDeployer`.
    /// </summary>
    private static bool IsDockerComposeTarget(ResolvedDeployTarget resolved)
        => string.Equals(resolved.Target.Kind, "docker-compose", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A local transport counts as having an execution host even with an empty host list.
    /// </summary>
    private static bool HasExecutionHosts(ResolvedDeployTarget resolved)
        => string.Equals(resolved.Environment.Transport, "local", StringComparison.OrdinalIgnoreCase)
           || resolved.Environment.Hosts.Count > 0;

    /// <summary>
    /// Lists the hosts the same way for every transport. The transports differ only when the list
    /// is empty: local shows "local", others show "-".
    /// </summary>
    private static string DescribeExecutionHosts(NxDeployEnvironment environment)
    {
        if (string.Equals(environment.Transport, "local", StringComparison.OrdinalIgnoreCase))
            return environment.Hosts.Count == 0
                ? "local"
                : string.Join(", ", environment.Hosts.Select(DescribeHostSummary));

        return environment.Hosts.Count == 0
            ? "-"
            : string.Join(", ", environment.Hosts.Select(DescribeHostSummary));
    }

    /// <summary>
    /// Summarises the proxy for both the list table and the header. For example, kind "nginx",
    /// hosts "a" and "b", and server name "s" give "nginx: a, b (s)". Without hosts but with a
    /// server name the result is "nginx: same host (s)"; with neither it is just "nginx".
    /// </summary>
    private static string DescribeProxySummary(NxDeployEnvironment environment)
    {
        if (environment.Proxy is null)
            return "-";

        if (environment.Proxy.Hosts.Count > 0)
        {
            var hosts = string.Join(", ", environment.Proxy.Hosts.Select(DescribeHostSummary));
            return string.IsNullOrWhiteSpace(environment.Proxy.ServerName)
                ? $"{environment.Proxy.Kind}: {hosts}"
                : $"{environment.Proxy.Kind}: {hosts} ({environment.Proxy.ServerName})";
        }

        return string.IsNullOrWhiteSpace(environment.Proxy.ServerName)
            ? environment.Proxy.Kind
            : $"{environment.Proxy.Kind}: same host ({environment.Proxy.ServerName})";
    }

    /// <summary>
    /// Formats one host. A blank host shows its operating system, or "local". A host literally
    /// named "local" with an operating system shows "local (&lt;os&gt;)" and ignores the user and
    /// port. Otherwise the result is user@host with an optional port, such as "deploy@web1:2222".
    /// </summary>
    private static string DescribeHostSummary(NxDeployHost host)
    {
        if (string.IsNullOrWhiteSpace(host.Host))
            return host.OperatingSystem ?? "local";

        var destination = string.IsNullOrWhiteSpace(host.User)
            ? host.Host!
            : $"{host.User}@{host.Host}";
        if (string.Equals(host.Host, "local", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(host.OperatingSystem))
            return $"local ({host.OperatingSystem})";
        if (host.Port.HasValue)
            return $"{destination}:{host.Port}";
        return destination;
    }
}

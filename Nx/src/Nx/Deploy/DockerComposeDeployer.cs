/*
 * Builds a .NET app and ships it to Linux hosts over ssh and rsync, then starts it with docker
 * compose in one of three ways. The full strategy builds an image locally, saves it to a tar and
 * loads it on the host. The package strategy rsyncs dotnet build output into a release folder,
 * switches a symlink to it and recreates services. The restart strategy restarts compose and ships
 * nothing. Callers validate with ValidateConfiguration, pick a strategy with ResolveStrategy,
 * build once with BuildRelease, then hand the DeployBuildResult to DeployAsync, which walks the
 * hosts in order. Each remote step is a script string run by ExecuteCommand, with interpolated
 * values placed inside single quotes after EscapeForSingleQuotedBash.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Spectre.Console;
using Nx.Engine;

namespace Nx.Deploy;

internal static class DockerComposeDeployer
{
    /// <summary>
    /// Collects every problem instead of stopping at the first, so the caller can report them
    /// together; an empty list means the target passed. requireHosts lets callers that never touch
    /// hosts skip the empty-hosts check.
    /// </summary>
    public static IReadOnlyList<string> ValidateConfiguration(
        ResolvedDeployTarget resolved,
        bool requireHosts)
    {
        List<string> issues = [];

        if (!string.Equals(resolved.Target.Kind, "docker-compose", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"Deploy target '{resolved.TargetName}' 使用了不支持的 kind: {resolved.Target.Kind}");
        }

        if (!string.Equals(resolved.Environment.Transport, "ssh", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 的 docker-compose 部署当前仅支持 transport=ssh。");
        }

        if (requireHosts && resolved.Environment.Hosts.Count == 0)
        {
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 未配置 hosts。");
        }

        if (string.IsNullOrWhiteSpace(resolved.Environment.AppRoot))
        {
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 缺少 appRoot。");
        }

        if (string.IsNullOrWhiteSpace(resolved.Target.ProjectPath))
        {
            issues.Add($"Deploy target '{resolved.TargetName}' 缺少 project 配置。");
        }

        // When docker is null the method returns early because the checks below read its members,
        // so the per-host checks are skipped in that case too.
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker;
        if (docker is null)
        {
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 缺少 docker 配置。");
            return issues;
        }

        if (string.IsNullOrWhiteSpace(docker.Image))
        {
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 的 docker.image 不能为空。");
        }

        if (docker.ComposeFiles.Count == 0)
        {
            issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 至少需要一个 docker.composeFiles。");
        }

        foreach (NxDeployHost host in resolved.Environment.Hosts)
        {
            if (string.IsNullOrWhiteSpace(host.Host))
            {
                issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 存在空的 host 配置。");
            }

            // A blank operating system label passes. Only a non-blank label outside IsLinuxLabel's
            // list is reported, and it is reported once per such host.
            if (!string.IsNullOrWhiteSpace(host.OperatingSystem) && !IsLinuxLabel(host.OperatingSystem))
            {
                issues.Add($"Deploy target '{resolved.TargetName}/{resolved.EnvironmentName}' 当前仅支持通过 ssh 部署到 Linux 主机。");
            }
        }

        return issues;
    }

    /// <summary>
    /// fast overrides any strategy text. Otherwise the explicit strategy is used, then
    /// docker.defaultStrategy, then "package". Example: strategy null and default " Image " is
    /// trimmed and lowercased to "image", giving Full; "restart-only" gives Restart; any unlisted
    /// word throws.
    /// </summary>
    public static DockerComposeDeployStrategy ResolveStrategy(ResolvedDeployTarget resolved, string? strategy, bool fast)
    {
        if (fast)
        {
            return DockerComposeDeployStrategy.Package;
        }

        string? value = string.IsNullOrWhiteSpace(strategy) ? resolved.Environment.Docker?.DefaultStrategy : strategy;
        value = string.IsNullOrWhiteSpace(value) ? "package" : value.Trim();

        return value.ToLowerInvariant() switch
        {
            "full" or "image" or "docker"
                => DockerComposeDeployStrategy.Full,
            "fast" or "package"
                => DockerComposeDeployStrategy.Package,
            "restart" or "restart-only"
                => DockerComposeDeployStrategy.Restart,
            _ => throw new InvalidOperationException($"未知 docker-compose 部署策略: {value}")
        };
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public static IReadOnlyList<DeployHostStatus> GetHostStatuses(ResolvedDeployTarget resolved)
    {
        List<DeployHostStatus> results = [];
        foreach (NxDeployHost host in resolved.Environment.Hosts)
        {
            results.Add(GetHostStatus(resolved, host));
        }

        return results;
    }

    public static DeployBuildResult BuildRelease(
        NxContext context,
        ResolvedDeployTarget resolved,
        DockerComposeDeployStrategy strategy,
        bool dryRun)
    {
        // Only Full builds an image. Package and Restart both go to the package build, so a
        // restart still produces a publish directory and metadata.
        return strategy switch
        {
            DockerComposeDeployStrategy.Full => BuildDockerImageRelease(context, resolved, dryRun),
            _ => BuildPackageRelease(context, resolved, dryRun)
        };
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public static async Task DeployAsync(
        NxContext context,
        ResolvedDeployTarget resolved,
        DeployBuildResult build,
        DockerComposeDeployStrategy strategy,
        bool force,
        bool dryRun)
    {
        // Hosts are handled strictly one at a time. An exception from preflight or a deploy step
        // leaves the loop, so the later hosts are not touched.
        foreach (NxDeployHost host in resolved.Environment.Hosts)
        {
            DeployHostStatus status = GetHostStatus(resolved, host);
            // The build's metadata is compared with what the host reports. A host whose status
            // query failed reaches this comparison with null metadata.
            DeployChangeDecision decision = DeployMetadataManager.Compare(build.Metadata, status.Metadata);
            // Restart always runs because it ships nothing. The other strategies skip a host that
            // Compare reports as NoChange, unless force is set.
            if (strategy != DockerComposeDeployStrategy.Restart &&
                decision.Kind == DeployChangeKind.NoChange &&
                !force)
            {
                AnsiConsole.MarkupLine($"[yellow]跳过 {DescribeHost(host)}:[/] {decision.Description}");
                continue;
            }

            // Yields once so the method completes asynchronously; every later step in the loop
            // runs synchronously.
            await Task.Yield();

            AnsiConsole.MarkupLine($"[blue]部署 {DescribeHost(host)}:[/] {DescribeStrategy(strategy)}");
            // Preflight runs before any file moves, so a host without docker or the compose plugin
            // fails before its app root changes.
            PreflightHost(resolved, host, strategy, dryRun);

            switch (strategy)
            {
                case DockerComposeDeployStrategy.Full:
                    DeployFullImage(context, resolved, host, build, dryRun);
                    break;
                case DockerComposeDeployStrategy.Package:
                    DeployPackage(context, resolved, host, build, dryRun);
                    break;
                case DockerComposeDeployStrategy.Restart:
                    RestartCompose(resolved, host, dryRun);
                    break;
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static DeployBuildResult BuildDockerImageRelease(NxContext context, ResolvedDeployTarget resolved, bool dryRun)
    {
        // The null-forgiving access relies on ValidateConfiguration having confirmed that the
        // docker section exists.
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;
        string releaseId = CreateReleaseId(context.RootDirectory);
        string artifactRoot = Path.GetFullPath(resolved.Target.ArtifactRoot, context.RootDirectory);
        // Artifacts go to artifactRoot/environment/releaseId/docker. Each release therefore gets
        // its own folder, and DeployFullImage later looks for the single tar inside it.
        string publishDirectory = Path.Combine(artifactRoot, resolved.EnvironmentName, releaseId, "docker");
        Directory.CreateDirectory(publishDirectory);

        RunPreBuildCommands(context, docker, dryRun);

        string imageArchive = Path.Combine(publishDirectory, $"{SanitizeForFileName(docker.Image)}-{releaseId}.tar");
        string versionedImage = BuildVersionedImageName(docker.Image, releaseId);
        string dockerContext = Path.GetFullPath(docker.Context, context.RootDirectory);
        string dockerfile = Path.GetFullPath(docker.Dockerfile, context.RootDirectory);
        string? platform = docker.Platform;

        if (!dryRun)
        {
            List<string> buildArgs = ["build"];
            if (!string.IsNullOrWhiteSpace(platform))
            {
                buildArgs.AddRange(["--platform", platform]);
            }

            // The image gets two tags, the release-specific one and the configured name, and both
            // are saved into one archive. Loading that archive on the host updates the configured
            // tag and keeps the release tag.
            buildArgs.AddRange(["-f", dockerfile, "-t", versionedImage, "-t", docker.Image, dockerContext]);
            RunRequired("docker", buildArgs, context.RootDirectory, TimeSpan.FromMinutes(30));
            RunRequired("docker", ["save", "-o", imageArchive, versionedImage, docker.Image], context.RootDirectory, TimeSpan.FromMinutes(15));
        }
        else
        {
            string buildArgs = $"docker build -f {dockerfile.EscapeMarkup()} -t {versionedImage.EscapeMarkup()} -t {docker.Image.EscapeMarkup()} {dockerContext.EscapeMarkup()}";
            AnsiConsole.MarkupLine($"[grey]dry-run: {buildArgs}[/]");
            AnsiConsole.MarkupLine($"[grey]dry-run: docker save -o {imageArchive.EscapeMarkup()} {versionedImage.EscapeMarkup()} {docker.Image.EscapeMarkup()}[/]");
            // Writes an empty archive file so that DeployFullImage's search for exactly one *.tar
            // still succeeds during a dry run.
            File.WriteAllText(imageArchive, string.Empty);
        }

        // The content hash is the SHA-256 of the saved archive. In a dry run the fixed text
        // "dry-run" is recorded instead, because the archive file is empty.
        DeployMetadata metadata = DeployMetadataManager.Create(
            context,
            resolved.TargetName,
            resolved.EnvironmentName,
            resolved.Target.ProjectPath,
            dryRun ? "dry-run" : ComputeFileHash(imageArchive),
            releaseId);

        // Metadata is written beside the archive; DeployFullImage uploads it to shared/ under
        // DeployMetadataManager.FileName.
        DeployMetadataManager.Write(publishDirectory, metadata);
        return new DeployBuildResult(publishDirectory, metadata, releaseId);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static DeployBuildResult BuildPackageRelease(NxContext context, ResolvedDeployTarget resolved, bool dryRun)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;
        // The project path is resolved against the repository root and must exist before any
        // pre-build command or build runs.
        string projectPath = Path.GetFullPath(resolved.Target.ProjectPath, context.RootDirectory);
        if (!File.Exists(projectPath))
        {
            throw new FileNotFoundException($"Deploy project not found: {projectPath}");
        }

        string targetFramework = ResolveTargetFramework(projectPath);
        string releaseId = CreateReleaseId(context.RootDirectory);
        string artifactRoot = Path.GetFullPath(resolved.Target.ArtifactRoot, context.RootDirectory);
        string publishDirectory = Path.Combine(artifactRoot, resolved.EnvironmentName, releaseId, "publish");
        // Expects the default dotnet build layout, projectDir/bin/Configuration/targetFramework.
        // If the output lands anywhere else, the existence check after the build throws.
        string buildOutputDirectory = Path.Combine(
            Path.GetDirectoryName(projectPath)!,
            "bin",
            resolved.Environment.Configuration,
            targetFramework);

        Directory.CreateDirectory(publishDirectory);
        RunPreBuildCommands(context, docker, dryRun);

        // --no-restore requires the packages to be restored already. UseAppHost=false skips the
        // native launcher, and /nr:false stops MSBuild from leaving worker nodes running after the
        // build.
        string[] buildArgs = ["build", projectPath, "-c", resolved.Environment.Configuration, "--no-restore", "/p:UseAppHost=false", "/nr:false"];
        if (dryRun)
        {
            AnsiConsole.MarkupLine("[grey]dry-run: dotnet " + string.Join(" ", buildArgs).EscapeMarkup() + "[/]");
        }
        else
        {
            RunRequired("dotnet", buildArgs, context.RootDirectory, TimeSpan.FromMinutes(10));

            if (!Directory.Exists(buildOutputDirectory))
            {
                throw new DirectoryNotFoundException($"Build output not found: {buildOutputDirectory}");
            }

            // Build output is copied rather than published, so static web assets are gathered
            // separately from the runtime manifest that the build writes.
            CopyDirectory(buildOutputDirectory, publishDirectory);
            CopyStaticWebAssets(buildOutputDirectory, publishDirectory, context.RootDirectory);
        }

        // The hash covers the whole publish folder, so any changed file yields new metadata for
        // the comparison in DeployAsync.
        string hash = dryRun ? "dry-run" : DeployMetadataManager.ComputeDirectoryHash(publishDirectory);
        DeployMetadata metadata = DeployMetadataManager.Create(
            context,
            resolved.TargetName,
            resolved.EnvironmentName,
            resolved.Target.ProjectPath,
            hash,
            releaseId);

        DeployMetadataManager.Write(publishDirectory, metadata);
        return new DeployBuildResult(publishDirectory, metadata, releaseId);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void PreflightHost(
        ResolvedDeployTarget resolved,
        NxDeployHost host,
        DockerComposeDeployStrategy strategy,
        bool dryRun)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;

        // The app root is escaped once here and reused inside single quotes on every line of the
        // script.
        string appRoot = EscapeForSingleQuotedBash(resolved.Environment.AppRoot);
        // Because of set -e, the script stops at the first failing line, so a missing docker
        // binary, compose plugin or local image makes ExecuteCommand throw.
        List<string> lines =
        [
            "set -e",
            "command -v docker >/dev/null",
            "docker compose version >/dev/null",
            $"mkdir -p '{appRoot}'",
            $"mkdir -p '{appRoot}/shared'"
        ];

        // Only the package strategy needs the release folder and an image already present on the
        // host, since it starts containers with --no-build and ships no image.
        if (strategy == DockerComposeDeployStrategy.Package)
        {
            lines.Add($"mkdir -p '{appRoot}/{EscapeForSingleQuotedBash(docker.ReleaseDirectory)}'");
            lines.Add($"{DockerPrefix(docker)}docker image inspect '{EscapeForSingleQuotedBash(docker.Image)}' >/dev/null");
        }

        // Each configured writable directory under appRoot is created and set to mode 777
        // recursively; a chmod failure is ignored by || true so it does not abort preflight.
        foreach (string relativePath in docker.EnsureWritableDirectories)
        {
            string remotePath = EscapeForSingleQuotedBash(CombineRemote(resolved.Environment.AppRoot, relativePath));
            lines.Add($"mkdir -p '{remotePath}'");
            lines.Add($"chmod -R 777 '{remotePath}' || true");
        }

        ExecuteCommand(host, string.Join('\n', lines), dryRun, TimeSpan.FromMinutes(2), silent: true);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void DeployFullImage(
        NxContext context,
        ResolvedDeployTarget resolved,
        NxDeployHost host,
        DeployBuildResult build,
        bool dryRun)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;

        // Compose and support files are synced first so that the compose commands below read their
        // current versions.
        SyncSupportFiles(context, resolved, host, dryRun);

        // Single() throws unless the publish folder holds exactly one .tar, which
        // BuildDockerImageRelease writes in both normal and dry-run mode.
        string imageArchive = Directory.GetFiles(build.PublishDirectory, "*.tar", SearchOption.TopDirectoryOnly).Single();
        string remoteArchive = Path.GetFileName(imageArchive);

        // The archive lands directly in appRoot, so the remote script can load it by bare file
        // name after cd.
        Rsync(context, host, [imageArchive], $"{resolved.Environment.AppRoot}/", dryRun);
        string localMetadataPath = Path.Combine(build.PublishDirectory, DeployMetadataManager.FileName);
        // Metadata goes to shared/, which is where QueryMetadata looks when no metadata sits under
        // the current link.
        Rsync(context, host, [localMetadataPath], $"{resolved.Environment.AppRoot}/shared/", dryRun);

        // Running down before up recreates every service from the freshly loaded image, and
        // --remove-orphans also removes containers of services no longer declared. Because of set
        // -e, the archive is deleted only when all earlier lines succeed.
        string remoteCommand =
$"set -e\ncd '{EscapeForSingleQuotedBash(resolved.Environment.AppRoot)}'\n" +
$"{DockerPrefix(docker)}docker load -i '{EscapeForSingleQuotedBash(remoteArchive)}'\n" +
$"{DockerPrefix(docker)}docker compose {ComposeFileArguments(docker.ComposeFiles)} down --remove-orphans\n" +
$"{DockerPrefix(docker)}docker compose {ComposeFileArguments(docker.ComposeFiles)} up -d\n" +
$"rm -f '{EscapeForSingleQuotedBash(remoteArchive)}'";

        ExecuteCommand(host, remoteCommand, dryRun, TimeSpan.FromMinutes(10));
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void DeployPackage(
        NxContext context,
        ResolvedDeployTarget resolved,
        NxDeployHost host,
        DeployBuildResult build,
        bool dryRun)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;

        SyncSupportFiles(context, resolved, host, dryRun);

        // Example: appRoot /srv/app, ReleaseDirectory releases and release id R give
        // /srv/app/releases/R.
        string remoteReleaseDirectory = CombineRemote(
            resolved.Environment.AppRoot,
            docker.ReleaseDirectory,
            build.ReleaseId);
        // The folder is created first so that the rsync below has an existing destination.
        string remoteCommand = $"mkdir -p '{EscapeForSingleQuotedBash(remoteReleaseDirectory)}'";
        ExecuteCommand(host, remoteCommand, dryRun, TimeSpan.FromMinutes(1));
        // delete: true makes the remote release folder an exact mirror of the local publish
        // folder, removing stray files.
        RsyncDirectory(context, host, build.PublishDirectory, $"{remoteReleaseDirectory}/", dryRun, delete: true);

        string currentLinkPath = CombineRemote(resolved.Environment.AppRoot, docker.CurrentLink);
        // Without an explicit RecreateServices list, only the web service is recreated.
        IReadOnlyList<string> recreateServices = docker.RecreateServices.Count > 0
            ? docker.RecreateServices
            : [docker.WebService];
        // Package overlay files follow the base files, so under docker compose's later-file-wins
        // merge they override base settings for this strategy only.
        List<string> composeFiles = docker.PackageComposeFiles.Count == 0
            ? docker.ComposeFiles
            : docker.ComposeFiles.Concat(docker.PackageComposeFiles).ToList();

        // A symlink or plain file at the link path is removed. A real directory is moved aside
        // with a Unix-time suffix, so that ln -sfn replaces it instead of placing the link inside
        // it. The link target is relative, such as releases/R, and resolves from the folder that
        // holds the link. Because of set -e, compose is not reached if any step fails.
        string packageCommand =
$"set -e\ncd '{EscapeForSingleQuotedBash(resolved.Environment.AppRoot)}'\n" +
$"if [ -L '{EscapeForSingleQuotedBash(currentLinkPath)}' ] || [ -f '{EscapeForSingleQuotedBash(currentLinkPath)}' ]; then\n" +
$"  rm -f '{EscapeForSingleQuotedBash(currentLinkPath)}'\n" +
$"elif [ -d '{EscapeForSingleQuotedBash(currentLinkPath)}' ]; then\n" +
$"  mv '{EscapeForSingleQuotedBash(currentLinkPath)}' '{EscapeForSingleQuotedBash(currentLinkPath)}.backup.'$(date +%s)\n" +
$"fi\n" +
$"ln -sfn '{EscapeForSingleQuotedBash(CombineRemote(docker.ReleaseDirectory, build.ReleaseId))}' '{EscapeForSingleQuotedBash(currentLinkPath)}'\n" +
$"{DockerPrefix(docker)}docker compose {ComposeFileArguments(composeFiles)} up -d --no-build --force-recreate {string.Join(" ", recreateServices.Select(EscapeForSingleQuotedBash))}";

        ExecuteCommand(host, packageCommand, dryRun, TimeSpan.FromMinutes(5));
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void RestartCompose(ResolvedDeployTarget resolved, NxDeployHost host, bool dryRun)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;

        // Restarts the existing containers using the base compose files only; nothing is synced or
        // rebuilt.
        string remoteCommand =
$"set -e\ncd '{EscapeForSingleQuotedBash(resolved.Environment.AppRoot)}'\n" +
$"{DockerPrefix(docker)}docker compose {ComposeFileArguments(docker.ComposeFiles)} restart";

        ExecuteCommand(host, remoteCommand, dryRun, TimeSpan.FromMinutes(3));
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static DeployHostStatus GetHostStatus(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        // Makes four separate ssh calls. The first one to throw turns the whole status into
        // "unknown" with its message, and values that were already read are dropped.
        try
        {
            NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;
            string serviceState = QueryServiceState(resolved, host);
            string? currentRelease = QueryCurrentReleasePath(resolved, host);
            DeployMetadata? metadata = QueryMetadata(resolved, host);
            string? dockerVersion = QueryDockerVersion(host, docker);

            return new DeployHostStatus(
                DescribeHost(host),
                serviceState,
                currentRelease,
                metadata,
                dockerVersion,
                null,
                null);
        }
        catch (Exception exception)
        {
            return new DeployHostStatus(DescribeHost(host), "unknown", null, null, null, exception.Message, null);
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static string QueryServiceState(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;
        // If appRoot is missing, the script exits 0 with no output, which maps to "unknown".
        // Otherwise grep -x must match the web service name as a whole line of the
        // running-services list.
        string remoteCommand =
$"cd '{EscapeForSingleQuotedBash(resolved.Environment.AppRoot)}' 2>/dev/null || exit 0\n" +
$"{DockerPrefix(docker)}docker compose {ComposeFileArguments(docker.ComposeFiles)} ps --status running --services 2>/dev/null | grep -x '{EscapeForSingleQuotedBash(docker.WebService)}' >/dev/null && echo running || echo stopped";

        ProcessResult result = ExecuteCommand(host, remoteCommand, dryRun: false, TimeSpan.FromSeconds(30), silent: true);
        return string.IsNullOrWhiteSpace(result.Output) ? "unknown" : result.Output.Trim();
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static string? QueryCurrentReleasePath(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;
        // readlink prints the link's stored target, for example releases/R for a link made by
        // DeployPackage. A missing link prints nothing, which gives null.
        string remoteCommand =
            $"readlink '{EscapeForSingleQuotedBash(CombineRemote(resolved.Environment.AppRoot, docker.CurrentLink))}' 2>/dev/null || true";

        ProcessResult result = ExecuteCommand(host, remoteCommand, dryRun: false, TimeSpan.FromSeconds(30), silent: true);
        return string.IsNullOrWhiteSpace(result.Output) ? null : result.Output.Trim();
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static DeployMetadata? QueryMetadata(ResolvedDeployTarget resolved, NxDeployHost host)
    {
        NxDeployDockerComposeConfig docker = resolved.Environment.Docker!;
        // Metadata inside the current release takes priority over the shared copy. Package deploys
        // put it in the release, and full-image deploys put it in shared/. With neither present,
        // the output is empty and TryReadFromJson decides the result.
        string releaseMetadata = CombineRemote(resolved.Environment.AppRoot, docker.CurrentLink, DeployMetadataManager.FileName);
        string sharedMetadata = CombineRemote(resolved.Environment.AppRoot, "shared", DeployMetadataManager.FileName);
        string remoteCommand =
$"if [ -f '{EscapeForSingleQuotedBash(releaseMetadata)}' ]; then\n" +
$"  cat '{EscapeForSingleQuotedBash(releaseMetadata)}'\n" +
$"elif [ -f '{EscapeForSingleQuotedBash(sharedMetadata)}' ]; then\n" +
$"  cat '{EscapeForSingleQuotedBash(sharedMetadata)}'\n" +
$"fi";

        ProcessResult result = ExecuteCommand(host, remoteCommand, dryRun: false, TimeSpan.FromSeconds(30), silent: true);
        return DeployMetadataManager.TryReadFromJson(result.Output);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static string? QueryDockerVersion(NxDeployHost host, NxDeployDockerComposeConfig docker)
    {
        // || true keeps a missing docker from failing the ssh call, so the empty output maps to
        // null.
        string remoteCommand = $"{DockerPrefix(docker)}docker --version 2>/dev/null || true";
        ProcessResult result = ExecuteCommand(host, remoteCommand, dryRun: false, TimeSpan.FromSeconds(30), silent: true);
        return string.IsNullOrWhiteSpace(result.Output) ? null : result.Output.Trim();
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void SyncSupportFiles(NxContext context, ResolvedDeployTarget resolved, NxDeployHost host, bool dryRun)
    {
        // Nothing is sent when no compose, overlay or support file is configured, which avoids an
        // rsync call with no sources.
        string[] files = ResolveSupportFiles(resolved.Environment.Docker!).ToArray();
        if (files.Length == 0)
        {
            return;
        }

        // Relative mode keeps each file's path, so sub/compose.yml arrives at
        // appRoot/sub/compose.yml.
        Rsync(context, host, files, $"{resolved.Environment.AppRoot}/", dryRun, relative: true);
    }

    private static IEnumerable<string> ResolveSupportFiles(NxDeployDockerComposeConfig docker)
    {
        // A case-insensitive sorted set removes duplicates across the three lists. For example,
        // "compose.yml" as a base file and "Compose.yml" as a support file are sent once, in the
        // casing added first.
        SortedSet<string> values = new(StringComparer.OrdinalIgnoreCase);

        foreach (string file in docker.ComposeFiles.Concat(docker.PackageComposeFiles).Concat(docker.SupportFiles))
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                values.Add(file);
            }
        }

        return values;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void Rsync(
        NxContext context,
        NxDeployHost host,
        IReadOnlyList<string> sources,
        string remoteDestination,
        bool dryRun,
        bool delete = false,
        bool relative = false)
    {
        // -a keeps permissions and timestamps, and -z compresses data in transit.
        List<string> args = ["-az"];
        // -R keeps each source's relative path, so a compose file in a subfolder lands in the same
        // subfolder under appRoot, where the remote compose command looks for it.
        if (relative)
        {
            args.Add("-R");
        }

        if (delete)
        {
            args.Add("--delete");
        }

        // A custom ssh command is passed only when a port is set; otherwise rsync uses plain ssh
        // defaults.
        if (host.Port is not null)
        {
            args.Add("-e");
            args.Add($"ssh -p {host.Port.Value}");
        }

        args.AddRange(sources);
        // The destination has the form user@host:path, for example user@host:/srv/app/, with the
        // user part omitted when none is configured.
        args.Add(BuildRemoteAuthority(host) + ":" + remoteDestination);

        if (dryRun)
        {
            AnsiConsole.MarkupLine("[grey]dry-run: rsync " + string.Join(" ", args).EscapeMarkup() + "[/]");
            return;
        }

        RunRequired("rsync", args, context.RootDirectory, TimeSpan.FromMinutes(10));
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static void RsyncDirectory(
        NxContext context,
        NxDeployHost host,
        string sourceDirectory,
        string remoteDestination,
        bool dryRun,
        bool delete)
    {
        // The trailing slash makes rsync copy the folder's contents into the destination rather
        // than nesting the folder itself. Any platform separator at the end is trimmed first, so
        // exactly one slash remains.
        Rsync(context, host, [sourceDirectory.TrimEnd(Path.DirectorySeparatorChar) + "/"], remoteDestination, dryRun, delete);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static ProcessResult ExecuteCommand(
        NxDeployHost host,
        string command,
        bool dryRun,
        TimeSpan timeout,
        bool silent = false)
    {
        // In a dry run the command is printed and exit code 0 with empty output is returned, so
        // callers that read output see nothing.
        List<string> args = BuildSshArguments(host, command);
        if (dryRun)
        {
            AnsiConsole.MarkupLine("[grey]dry-run: ssh " + string.Join(" ", args).EscapeMarkup() + "[/]");
            return new ProcessResult(0, string.Empty, string.Empty);
        }

        // Shell.Run is told not to throw. A non-zero exit is turned into an exception here, using
        // stderr text, or stdout when stderr is blank.
        ProcessResult result = Shell.Run("ssh", args.ToArray(), silent: silent, throwOnError: false, timeout: timeout);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.Error.Trim().Length > 0 ? result.Error.Trim() : result.Output.Trim());
        }

        return result;
    }

    /// <summary>
    /// The whole script is one argument after the authority, and ssh hands it to the remote shell;
    /// that is why the newlines and single-quote escaping in the callers matter. Example with port
    /// 2222: -p 2222 user@host script.
    /// </summary>
    private static List<string> BuildSshArguments(NxDeployHost host, string remoteCommand)
    {
        List<string> args = [];
        if (host.Port is not null)
        {
            args.Add("-p");
            args.Add(host.Port.Value.ToString());
        }

        args.Add(BuildRemoteAuthority(host));
        args.Add(remoteCommand);
        return args;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void RunPreBuildCommands(NxContext context, NxDeployDockerComposeConfig docker, bool dryRun)
    {
        // Blank entries are skipped. Commands run in order from the repository root, and the first
        // failure stops the build.
        foreach (string commandText in docker.PreBuildCommands.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            if (dryRun)
            {
                AnsiConsole.MarkupLine($"[grey]dry-run: {commandText.EscapeMarkup()}[/]");
                continue;
            }

            // Windows runs the text through powershell without a profile. Other systems use bash
            // -lc, a login shell that loads the user's profile.
            var (fileName, arguments) = OperatingSystem.IsWindows()
                ? ("powershell", new[] { "-NoProfile", "-Command", commandText })
                : ("bash", new[] { "-lc", commandText });

            RunRequired(fileName, arguments, context.RootDirectory, TimeSpan.FromMinutes(5));
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void RunRequired(
        string command,
        IEnumerable<string> args,
        string workingDirectory,
        TimeSpan timeout)
    {
        // A failure reports only the command name and exit code; the process output is not
        // included in the exception.
        ProcessResult result = Shell.Run(command, args.ToArray(), workingDirectory, false, true, timeout, null, true);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"{command} failed with exit code {result.ExitCode}.");
        }
    }

    /// <summary>
    /// TargetFramework takes priority; otherwise the first entry of TargetFrameworks is used, for
    /// example "a; b" gives "a". Only the first matching element anywhere in the file is read,
    /// including one inside a conditional group.
    /// </summary>
    private static string ResolveTargetFramework(string projectPath)
    {
        XDocument document = XDocument.Load(projectPath);
        string? targetFramework = document
            .Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "TargetFramework")?
            .Value?.Trim();
        if (!string.IsNullOrWhiteSpace(targetFramework))
        {
            return targetFramework;
        }

        string? targetFrameworks = document
            .Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "TargetFrameworks")?
            .Value?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();

        if (!string.IsNullOrWhiteSpace(targetFrameworks))
        {
            return targetFrameworks;
        }

        throw new InvalidOperationException($"Cannot resolve TargetFramework from {projectPath}.");
    }

    private static void CopyStaticWebAssets(string buildOutputDirectory, string publishDirectory, string repositoryRoot)
    {
        // The manifest is first looked for under the name of the first top-level .dll, for example
        // App.dll gives App.staticwebassets.runtime.json, and after that as any file matching
        // *.staticwebassets.runtime.json.
        string manifestPath = Path.Combine(
            buildOutputDirectory,
            Path.GetFileNameWithoutExtension(Directory.GetFiles(buildOutputDirectory, "*.dll").FirstOrDefault() ?? "app") + ".staticwebassets.runtime.json");

        if (!File.Exists(manifestPath))
        {
            manifestPath = Directory.GetFiles(buildOutputDirectory, "*.staticwebassets.runtime.json", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? manifestPath;
        }

        string webRoot = Path.Combine(publishDirectory, "wwwroot");
        // Without a manifest, a wwwroot folder at the repository root is copied if it exists, and
        // otherwise nothing is copied.
        if (!File.Exists(manifestPath))
        {
            string fallbackWebRoot = Path.Combine(repositoryRoot, "wwwroot");
            if (Directory.Exists(fallbackWebRoot))
            {
                CopyDirectory(fallbackWebRoot, webRoot);
            }

            return;
        }

        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifestPath));
        // Assets refer to content roots by position in this array, so its order must be preserved.
        string[] contentRoots = document.RootElement
            .GetProperty("ContentRoots")
            .EnumerateArray()
            .Select(x => x.GetString() ?? string.Empty)
            .ToArray();

        VisitStaticAssetNode(document.RootElement.GetProperty("Root"), [], contentRoots, webRoot);
    }

    /// <summary>
    /// Walks the manifest tree depth first and builds the output path from child names. Example:
    /// Root, then child "css", then child "site.css" whose Asset is ContentRootIndex 0 with SubPath
    /// "css/site.css", copies contentRoots[0]/css/site.css to wwwroot/css/site.css. Indexes outside
    /// the array, blank sub-paths and missing source files are skipped without error.
    /// </summary>
    private static void VisitStaticAssetNode(JsonElement node, string[] relativeParts, string[] contentRoots, string webRoot)
    {
        if (node.TryGetProperty("Asset", out JsonElement asset) &&
            asset.ValueKind != JsonValueKind.Null &&
            asset.TryGetProperty("ContentRootIndex", out JsonElement contentRootIndexElement) &&
            asset.TryGetProperty("SubPath", out JsonElement subPathElement))
        {
            int contentRootIndex = contentRootIndexElement.GetInt32();
            string? subPath = subPathElement.GetString();
            if (contentRootIndex >= 0 && contentRootIndex < contentRoots.Length && !string.IsNullOrWhiteSpace(subPath))
            {
                string sourcePath = Path.Combine(contentRoots[contentRootIndex], subPath);
                string destinationPath = Path.Combine([webRoot, ..relativeParts]);
                if (File.Exists(sourcePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                    File.Copy(sourcePath, destinationPath, overwrite: true);
                }
            }
        }

        // Leaf nodes, whose Children are missing or not an object, end the recursion here.
        if (!node.TryGetProperty("Children", out JsonElement children) || children.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (JsonProperty child in children.EnumerateObject())
        {
            VisitStaticAssetNode(child.Value, [..relativeParts, child.Name], contentRoots, webRoot);
        }
    }

    /// <summary>
    /// Directories are created first so that empty ones are reproduced. Files overwrite existing
    /// destinations, and nothing already in the destination is deleted.
    /// </summary>
    internal static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        foreach (string dir in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDirectory, dir);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
        }

        foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDirectory, file);
            string destinationFile = Path.Combine(destinationDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            File.Copy(file, destinationFile, overwrite: true);
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static string CreateReleaseId(string rootDirectory)
    {
        string gitShortSha = TryGetGitShortSha(rootDirectory);
        // The id has the form UTC yyyyMMddHHmmss, then the sanitized display version, then the git
        // short sha or "nogit". For example, version "1.2.0+x" becomes "1-2-0-x".
        return $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{SanitizeForReleaseId(DeployMetadataManager.ResolveDisplayVersion(rootDirectory))}-{gitShortSha}";
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static string TryGetGitShortSha(string rootDirectory)
    {
        ProcessResult result = Shell.Run("git", ["rev-parse", "--short", "HEAD"], rootDirectory, silent: true, throwOnError: false, timeout: TimeSpan.FromSeconds(10));
        // Outside a git repository, or when git fails, the fixed text "nogit" keeps the release id
        // well-formed.
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output))
        {
            return "nogit";
        }

        return result.Output.Trim();
    }

    private static string ComputeFileHash(string path)
    {
        using SHA256 sha256 = SHA256.Create();
        using FileStream stream = File.OpenRead(path);
        // Produces 64 uppercase hex characters, which are the metadata hash for full-image builds.
        byte[] hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash);
    }

    private static string BuildVersionedImageName(string image, string releaseId)
    {
        // A colon counts as a tag separator only after the last slash, so a registry port is kept.
        // Example: "reg:5000/app:1" becomes "reg:5000/app:R", and "reg:5000/app" becomes
        // "reg:5000/app:R".
        int lastColon = image.LastIndexOf(':');
        if (lastColon > image.LastIndexOf('/'))
        {
            return image[..lastColon] + ":" + releaseId;
        }

        return image + ":" + releaseId;
    }

    private static string ComposeFileArguments(IEnumerable<string> composeFiles)
    {
        // Blank entries are dropped and each file is quoted, for example "-f 'a.yml' -f 'b.yml'";
        // an empty list yields an empty string.
        return string.Join(" ", composeFiles.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => $"-f '{EscapeForSingleQuotedBash(x)}'"));
    }

    private static string DockerPrefix(NxDeployDockerComposeConfig docker)
    {
        // The trailing space lets callers concatenate the prefix directly before "docker".
        return docker.UseSudo ? "sudo " : string.Empty;
    }

    internal static string BuildRemoteAuthority(NxDeployHost host)
    {
        // The user is optional; without it ssh and rsync choose the login user themselves. Both
        // parts are trimmed.
        return string.IsNullOrWhiteSpace(host.User)
            ? host.Host.Trim()
            : host.User.Trim() + "@" + host.Host.Trim();
    }

    private static string DescribeHost(NxDeployHost host)
    {
        // Used only for console output, with the port appended when one is set, as in
        // user@host:2222.
        return host.Port is null
            ? BuildRemoteAuthority(host)
            : $"{BuildRemoteAuthority(host)}:{host.Port.Value}";
    }

    private static string DescribeStrategy(DockerComposeDeployStrategy strategy)
    {
        return strategy switch
        {
            DockerComposeDeployStrategy.Full => "Docker image full deploy",
            DockerComposeDeployStrategy.Package => "Docker package fast deploy",
            DockerComposeDeployStrategy.Restart => "Docker compose restart",
            _ => strategy.ToString()
        };
    }

    /// <summary>
    /// Absolute only if the first non-blank part starts with '/'. Example: ("/srv/app/",
    /// "releases", "R") gives "/srv/app/releases/R", and ("releases", "R") gives "releases/R".
    /// Blank parts and extra slashes are dropped.
    /// </summary>
    private static string CombineRemote(params string[] parts)
    {
        string normalizedRoot = parts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        string joined = string.Join("/", parts.Select(x => x.Trim('/')).Where(x => !string.IsNullOrWhiteSpace(x)));
        return normalizedRoot.StartsWith('/')
            ? "/" + joined
            : joined;
    }

    internal static string EscapeForSingleQuotedBash(string value)
    {
        // Valid only inside single quotes. Each quote closes the quoted span, emits a
        // double-quoted quote and reopens, so it's becomes it'"'"'s.
        return value.Replace("'", "'\"'\"'");
    }

    private static string SanitizeForReleaseId(string value)
    {
        // Every non-alphanumeric character becomes '-', then dashes at the ends are trimmed; for
        // example "1.2.0+x" becomes "1-2-0-x".
        return new string(value.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
    }

    private static string SanitizeForFileName(string value)
    {
        // Keeps dashes and dots as well, so "reg:5000/app:1.0" becomes "reg-5000-app-1.0".
        return new string(value.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' ? ch : '-').ToArray()).Trim('-');
    }

    internal static bool IsLinuxLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The label is trimmed and lowercased before matching, so " Ubuntu " is accepted, while
        // blank input is rejected by the check above.
        string normalized = value.Trim().ToLowerInvariant();
        return normalized is "linux" or "rocky" or "ubuntu" or "debian" or "centos" or "rhel" or "sles" or "almalinux";
    }
}

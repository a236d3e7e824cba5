/*
 * Defines the `samplex-linux build` CLI command, which turns its options into one
 * `SampleXLinuxProductBuildRequest`, runs `SampleXLinuxProductPackager.BuildAsync` and prints the
 * paths of the artifacts it produced. Progress messages from the packager reach the console
 * through the nested Spectre-based reporter while the build runs. After that, the returned
 * artifact's paths are printed, and optional outputs appear only when their path is non-null. A
 * failed build is reported in red and sets the process exit code to 1 instead of throwing.
 */
using System.CommandLine;
using NextUI.Publish;
using NextUI.Publish.SampleXLinux;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

public static class SampleXLinuxPublishCommand
{
    /// <summary>
    /// The parent `samplex-linux` command has no handler of its own, so invoking it without the
    /// `build` subcommand does no build.
    /// </summary>
    public static Command Create(NxContext context)
    {
        var command = new Command("samplex-linux", "构建 SampleX Linux portable、Debian、RPM 与 AppDir/AppImage 产物");
        command.AddCommand(CreateBuildCommand(context));
        return command;
    }

    private static Command CreateBuildCommand(NxContext context)
    {
        var command = new Command("build", "构建 SampleX Linux 分发产物");

        // This option has no default factory, so when it is omitted a null runtime identifier goes
        // into the request unchanged.
        var runtimeOption = new Option<string>("--runtime", "运行时标识：linux-arm64 或 linux-x64；默认使用当前 Linux 架构");
        var configurationOption = new Option<string>(new[] { "-c", "--configuration" }, () => "Release", "构建配置");
        var outputOption = new Option<string>("--output", () => "artifacts/samplex-linux", "输出根目录");
        var versionOption = new Option<string>("--version", () => "1.0.0", "Debian 包版本");
        // The four `--no-*` style flags are negative switches; they are inverted when the request
        // is built, so `--no-rpm` becomes `CreateRpm = false`.
        var noArchiveOption = new Option<bool>("--no-archive", "不生成 portable 与 AppDir 的 tar.gz");
        var noRpmOption = new Option<bool>("--no-rpm", "不尝试生成 RPM");
        var noAppImageOption = new Option<bool>("--no-appimage", "只生成 AppDir，不尝试调用 appimagetool");
        var requireAppImageOption = new Option<bool>("--require-appimage", "appimagetool 不存在或生成失败时让构建失败");
        var dryRunOption = new Option<bool>("--dry-run", "只打印构建步骤，不执行命令");

        command.AddOption(runtimeOption);
        command.AddOption(configurationOption);
        command.AddOption(outputOption);
        command.AddOption(versionOption);
        command.AddOption(noArchiveOption);
        command.AddOption(noRpmOption);
        command.AddOption(noAppImageOption);
        command.AddOption(requireAppImageOption);
        command.AddOption(dryRunOption);

        // The handler takes the raw invocation context rather than typed option values because it
        // needs that context to set the exit code on failure.
        command.SetHandler(async invocationContext =>
        {
            var runtimeIdentifier = invocationContext.ParseResult.GetValueForOption(runtimeOption);
            // The null-forgiving operators rely on the default factories above, which give these
            // three options a value even when the user omits them.
            var configuration = invocationContext.ParseResult.GetValueForOption(configurationOption)!;
            var output = invocationContext.ParseResult.GetValueForOption(outputOption)!;
            var version = invocationContext.ParseResult.GetValueForOption(versionOption)!;
            var noArchive = invocationContext.ParseResult.GetValueForOption(noArchiveOption);
            var noRpm = invocationContext.ParseResult.GetValueForOption(noRpmOption);
            var noAppImage = invocationContext.ParseResult.GetValueForOption(noAppImageOption);
            var requireAppImage = invocationContext.ParseResult.GetValueForOption(requireAppImageOption);
            var dryRun = invocationContext.ParseResult.GetValueForOption(dryRunOption);

            await RunBuildAsync(
                context,
                runtimeIdentifier,
                configuration,
                output,
                version,
                noArchive,
                noRpm,
                noAppImage,
                requireAppImage,
                dryRun,
                invocationContext).ConfigureAwait(false);
        });

        return command;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Runs a real Linux publish and Debian package build.")]
    private static async Task RunBuildAsync(
        NxContext context,
        string? runtimeIdentifier,
        string configuration,
        string output,
        string version,
        bool noArchive,
        bool noRpm,
        bool noAppImage,
        bool requireAppImage,
        bool dryRun,
        System.CommandLine.Invocation.InvocationContext invocationContext)
    {
        // Every exception from the packager is caught here, so the command never crashes with a
        // stack trace; the message is printed and the exit code is set to 1.
        try
        {
            var artifact = await new SampleXLinuxProductPackager().BuildAsync(
                new SampleXLinuxProductBuildRequest
                {
                    RepositoryRoot = context.RootDirectory,
                    Configuration = configuration,
                    OutputRoot = output,
                    RuntimeIdentifier = runtimeIdentifier,
                    Version = version,
                    CreateArchive = !noArchive,
                    CreateRpm = !noRpm,
                    CreateAppImage = !noAppImage,
                    RequireAppImage = requireAppImage,
                    DryRun = dryRun
                },
                new SpectrePublishReporter()).ConfigureAwait(false);

            // Paths and runtime identifiers are escaped because Spectre treats square brackets as
            // markup, and an unescaped `[` in a path would break the output.
            AnsiConsole.MarkupLine($"[green]SampleX Linux 构建完成 ({artifact.RuntimeIdentifier.EscapeMarkup()})[/]");
            AnsiConsole.MarkupLine($"  便携目录: {artifact.PortableDirectoryPath.EscapeMarkup()}");
            // Archive, RPM, AppDir archive and AppImage paths are null when that output was
            // skipped by a flag or not produced, so each is printed only when present.
            if (artifact.ArchivePath is not null)
            {
                AnsiConsole.MarkupLine($"  tar.gz: {artifact.ArchivePath.EscapeMarkup()}");
            }

            AnsiConsole.MarkupLine($"  Debian: {artifact.DebianPackagePath.EscapeMarkup()}");
            if (artifact.RpmPackagePath is not null)
            {
                AnsiConsole.MarkupLine($"  RPM: {artifact.RpmPackagePath.EscapeMarkup()}");
            }

            AnsiConsole.MarkupLine($"  AppDir: {artifact.AppDirDirectoryPath.EscapeMarkup()}");
            if (artifact.AppDirArchivePath is not null)
            {
                AnsiConsole.MarkupLine($"  AppDir tar.gz: {artifact.AppDirArchivePath.EscapeMarkup()}");
            }

            if (artifact.AppImagePath is not null)
            {
                AnsiConsole.MarkupLine($"  AppImage: {artifact.AppImagePath.EscapeMarkup()}");
            }
        }
        catch (Exception ex)
        {
            invocationContext.ExitCode = 1;
            AnsiConsole.MarkupLine($"[red]SampleX Linux 构建失败:[/] {ex.Message.EscapeMarkup()}");
        }
    }

    /// <summary>
    /// Routes packager messages to the console, with grey for info, yellow for warnings and red for
    /// errors. Escaping keeps message text from being parsed as Spectre markup.
    /// </summary>
    private sealed class SpectrePublishReporter : IPublishReporter
    {
        public void Info(string message) => AnsiConsole.MarkupLine($"[grey]{message.EscapeMarkup()}[/]");

        public void Warn(string message) => AnsiConsole.MarkupLine($"[yellow]{message.EscapeMarkup()}[/]");

        public void Error(string message) => AnsiConsole.MarkupLine($"[red]{message.EscapeMarkup()}[/]");
    }
}

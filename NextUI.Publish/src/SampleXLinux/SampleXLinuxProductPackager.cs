/*
 * Builds every SampleX Linux artifact for one runtime identifier. BuildAsync first works out all
 * target paths into a planned record, and a dry run only reports these paths and returns them.
 * Otherwise it clears its working folders and publishes into the portable folder, and every later
 * step copies from that folder. The deb install tree is staged before the RPM step, because the
 * RPM spec copies that same tree. External tools run through RunAsync, which throws
 * InvalidOperationException on failure. The RPM and AppImage steps catch that exception and turn
 * it into a warning and a null path, and the AppImage step rethrows it when RequireAppImage is
 * set.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace NextUI.Publish.SampleXLinux;

/// <summary>
/// Init-only inputs of one BuildAsync call; the paths inside it are resolved by BuildAsync, not
/// here.
/// </summary>
public sealed record SampleXLinuxProductBuildRequest
{
    /// <summary>
    /// Read when the record is created, so the default is the process's current folder at that
    /// moment.
    /// </summary>
    public string RepositoryRoot { get; init; } = Directory.GetCurrentDirectory();

    public string Configuration { get; init; } = "Release";

    /// <summary>
    /// A relative value is resolved against RepositoryRoot, and an absolute value is kept as it is.
    /// </summary>
    public string OutputRoot { get; init; } = "artifacts/samplex-linux";

    /// <summary>
    /// linux-x64 or linux-arm64; null means the host architecture.
    /// </summary>
    public string? RuntimeIdentifier { get; init; }

    /// <summary>
    /// Goes into the deb, AppImage and RPM file names; for the RPM name and spec, '-' becomes '~'.
    /// </summary>
    public string Version { get; init; } = "1.0.0";

    /// <summary>
    /// Turns both tar.gz files on or off: the portable archive and the AppDir archive.
    /// </summary>
    public bool CreateArchive { get; init; } = true;

    public bool CreateRpm { get; init; } = true;

    public bool CreateAppImage { get; init; } = true;

    /// <summary>
    /// Only matters when CreateAppImage is true: a missing or failing appimagetool then stops the
    /// build instead of producing a warning.
    /// </summary>
    public bool RequireAppImage { get; init; }

    /// <summary>
    /// When true, nothing is deleted, written or run. Only the commands and the paths are reported.
    /// </summary>
    public bool DryRun { get; init; }
}

/// <summary>
/// What one build produced; each nullable path is null when its step was turned off or skipped.
/// </summary>
public sealed record SampleXLinuxProductArtifact(
    string RuntimeIdentifier,
    string PortableDirectoryPath,
    string? ArchivePath,
    string DebianPackagePath,
    string? RpmPackagePath,
    string AppDirDirectoryPath,
    string? AppDirArchivePath,
    string? AppImagePath);

/// <summary>
/// Packages the SampleX Linux host: a self-contained publish, a portable tar.gz, a Debian package,
/// an RPM (best effort), an AppDir and, through appimagetool, an AppImage. Every artifact goes
/// under &lt;output&gt;/&lt;rid&gt;/.
/// </summary>
public sealed class SampleXLinuxProductPackager
{
    /// <summary>
    /// The Linux host of a MAUI-layout project named SampleX created at the repository root.
    /// </summary>
    public const string ProjectPath = "SampleX/LinuxHost/SampleX.Linux.csproj";

    /// <summary>
    /// Used as the deb and RPM package name, the /opt folder, the /usr/bin link, and the .desktop
    /// and .svg file names.
    /// </summary>
    private const string PackageName = "samplex";
    /// <summary>
    /// The apphost that the /usr/bin link points to. AppRun spells out the same name, so a change
    /// here needs the same change there.
    /// </summary>
    private const string Executable = "SampleX.Linux";
    private const string Maintainer = "NextUI Team <packages@nextui.example>";
    private const string Summary = "SampleX desktop application";

    /// <summary>
    /// Exec= and Icon= spell out "samplex", which must match PackageName and the icon file name.
    /// The blank line before the closing quotes ends the file with a newline.
    /// </summary>
    private const string DesktopEntry = """
        [Desktop Entry]
        Type=Application
        Name=SampleX
        Comment=SampleX desktop application
        Exec=samplex
        Icon=samplex
        Categories=Utility;
        Terminal=false

        """;

    private const string Icon = """
        <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 64 64" width="64" height="64">
          <rect x="4" y="4" width="56" height="56" rx="12" fill="#3b5bdb"/>
          <path d="M20 20 L44 44 M44 20 L20 44" stroke="#ffffff" stroke-width="6" stroke-linecap="round"/>
        </svg>

        """;

    /// <summary>
    /// readlink -f resolves the script's real location, so the script still works when started
    /// through a symlink. The usr/lib/samplex/SampleX.Linux path must match appLib and Executable
    /// in BuildAsync.
    /// </summary>
    private const string AppRun = """
        #!/bin/sh
        # Starts SampleX from the AppDir that holds this script.
        HERE="$(dirname "$(readlink -f "$0")")"
        exec "$HERE/usr/lib/samplex/SampleX.Linux" "$@"

        """;

    /// <summary>
    /// Runs the steps in a fixed order and returns the planned paths, with the RPM and AppImage
    /// paths replaced by what was actually produced.
    /// </summary>
    public async Task<SampleXLinuxProductArtifact> BuildAsync(SampleXLinuxProductBuildRequest request, IPublishReporter reporter)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(reporter);

        var rid = ResolveRuntimeIdentifier(request.RuntimeIdentifier);
        // Only the two identifiers from ResolveRuntimeIdentifier can reach this line, so the else
        // branch is linux-x64. The RPM name is also used for the AppImage file name and its ARCH
        // variable.
        var (debArch, rpmArch) = rid == "linux-arm64" ? ("arm64", "aarch64") : ("amd64", "x86_64");
        var repositoryRoot = Path.GetFullPath(request.RepositoryRoot);
        // With the default settings this gives <repo>/artifacts/samplex-linux/linux-x64.
        var ridDirectory = Path.Combine(Path.GetFullPath(request.OutputRoot, repositoryRoot), rid);
        var project = Path.Combine(repositoryRoot, ProjectPath);
        // This check runs before the dry-run branch, so a missing project fails a dry run too.
        if (!File.Exists(project))
        {
            throw new FileNotFoundException($"SampleX Linux project not found: {project}", project);
        }

        var portable = Path.Combine(ridDirectory, "portable");
        var staging = Path.Combine(ridDirectory, "staging");
        var appDir = Path.Combine(ridDirectory, "SampleX.AppDir");
        // Example: Version "1.2.0-beta" on linux-arm64 plans samplex_1.2.0-beta_arm64.deb,
        // samplex-1.2.0~beta-1.aarch64.rpm and SampleX-1.2.0-beta-aarch64.AppImage.
        var planned = new SampleXLinuxProductArtifact(
            rid,
            portable,
            request.CreateArchive ? Path.Combine(ridDirectory, $"SampleX-{rid}.tar.gz") : null,
            Path.Combine(ridDirectory, $"{PackageName}_{request.Version}_{debArch}.deb"),
            request.CreateRpm ? Path.Combine(ridDirectory, $"{PackageName}-{request.Version.Replace('-', '~')}-1.{rpmArch}.rpm") : null,
            appDir,
            request.CreateArchive ? Path.Combine(ridDirectory, $"SampleX-{rid}.AppDir.tar.gz") : null,
            request.CreateAppImage ? Path.Combine(ridDirectory, $"SampleX-{request.Version}-{rpmArch}.AppImage") : null);
        // The publish is self-contained into the portable folder, which is the single source for
        // the archive, the deb and RPM tree and the AppDir.
        var publishArguments = new[] { "publish", project, "-c", request.Configuration, "-r", rid, "--self-contained", "true", "-o", portable };

        // A dry run also lists the RPM and AppImage even when rpmbuild or appimagetool is missing,
        // because tool lookup only happens in a real build.
        if (request.DryRun)
        {
            reporter.Info($"Dry run: dotnet {string.Join(' ', publishArguments)}");
            if (planned.ArchivePath != null) reporter.Info($"Dry run: write {planned.ArchivePath}");
            reporter.Info($"Dry run: dpkg-deb --root-owner-group --build {Path.Combine(staging, "deb")} {planned.DebianPackagePath}");
            if (planned.RpmPackagePath != null) reporter.Info($"Dry run: rpmbuild -bb --target {rpmArch} {Path.Combine(staging, "rpm", $"{PackageName}.spec")}");
            reporter.Info($"Dry run: write {appDir}");
            if (planned.AppDirArchivePath != null) reporter.Info($"Dry run: write {planned.AppDirArchivePath}");
            if (planned.AppImagePath != null) reporter.Info($"Dry run: appimagetool {appDir} {planned.AppImagePath}");
            return planned;
        }

        // Only these three folders are removed. CopyDirectory and dotnet publish never delete
        // extra files, so stale files from an earlier build would otherwise ship again.
        foreach (var owned in new[] { portable, appDir, staging })
        {
            if (Directory.Exists(owned)) Directory.Delete(owned, true);
        }
        Directory.CreateDirectory(ridDirectory);

        // A failed publish throws here, and no package step runs.
        await RunAsync("dotnet", publishArguments, reporter).ConfigureAwait(false);

        // includeBaseDirectory false puts the published files at the archive root, while the
        // AppDir archive below keeps its SampleX.AppDir folder.
        if (planned.ArchivePath != null) await CreateTarGzAsync(portable, planned.ArchivePath, includeBaseDirectory: false).ConfigureAwait(false);

        var debStage = Path.Combine(staging, "deb");
        // Lays out the installed tree: /opt/samplex, usr/bin/samplex, the desktop entry and the
        // icon. DEBIAN is added next to it.
        StageInstallTree(debStage, portable);
        var debian = Path.Combine(debStage, "DEBIAN");
        Directory.CreateDirectory(debian);
        // dpkg-deb rejects a control folder whose mode is outside 0755 to 0775, and a restrictive
        // umask could leave it outside that range.
        SetMode(debian, "755");
        // The line after Description starts with a space, which marks it as the extended
        // description in the Debian control format.
        File.WriteAllText(Path.Combine(debian, "control"),
            $"Package: {PackageName}\nVersion: {request.Version}\nSection: utils\nPriority: optional\nArchitecture: {debArch}\nMaintainer: {Maintainer}\nDescription: {Summary}\n SampleX packaged as a self-contained .NET application.\n");
        // --root-owner-group records every packaged file as owned by root, whatever user runs the
        // build.
        await RunAsync("dpkg-deb", ["--root-owner-group", "--build", debStage, planned.DebianPackagePath], reporter).ConfigureAwait(false);

        string? rpm = null;
        if (planned.RpmPackagePath != null)
        {
            // The RPM reuses the deb stage as its install tree. The spec copies only opt and usr,
            // so DEBIAN stays out.
            rpm = await TryCreateRpmAsync(request.Version, rpmArch, debStage, Path.Combine(staging, "rpm"), planned.RpmPackagePath, reporter).ConfigureAwait(false);
        }

        // The AppDir keeps the published app under usr/lib/samplex, which is where AppRun looks
        // for it.
        var appLib = Path.Combine(appDir, "usr", "lib", PackageName);
        CopyDirectory(portable, appLib);
        File.WriteAllText(Path.Combine(appDir, "AppRun"), AppRun);
        // AppRun is the AppImage entry point, so it has to be executable; on Windows SetMode does
        // nothing.
        SetMode(Path.Combine(appDir, "AppRun"), "755");
        // The .desktop file and the icon named by Icon= sit at the AppDir root, where appimagetool
        // looks for them.
        File.WriteAllText(Path.Combine(appDir, $"{PackageName}.desktop"), DesktopEntry);
        File.WriteAllText(Path.Combine(appDir, $"{PackageName}.svg"), Icon);
        if (planned.AppDirArchivePath != null) await CreateTarGzAsync(appDir, planned.AppDirArchivePath, includeBaseDirectory: true).ConfigureAwait(false);

        string? appImage = null;
        if (planned.AppImagePath != null)
        {
            appImage = await TryCreateAppImageAsync(appDir, planned.AppImagePath, rpmArch, request.RequireAppImage, reporter).ConfigureAwait(false);
        }

        // A skipped RPM or AppImage step now reports null instead of the planned path.
        return planned with { RpmPackagePath = rpm, AppImagePath = appImage };
    }

    private static string ResolveRuntimeIdentifier(string? requested)
    {
        // Example: " Linux-ARM64 " becomes "linux-arm64". Null, empty or blank input falls back to
        // the host architecture.
        var rid = requested?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(rid))
        {
            // Only x64 and arm64 hosts map to a runtime; any other host architecture throws.
            rid = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "linux-x64",
                Architecture.Arm64 => "linux-arm64",
                var other => throw new ArgumentException($"SampleX Linux has no runtime for host architecture {other}.")
            };
        }
        // Any other identifier throws, and the message quotes the text as the caller passed it.
        return rid is "linux-x64" or "linux-arm64"
            ? rid
            : throw new ArgumentException($"Unsupported runtime identifier '{requested}': use linux-x64 or linux-arm64.");
    }

    /// <summary>The installed layout shared by the deb and the rpm: /opt/samplex, the /usr/bin link, the desktop entry and the icon.</summary>
    private static void StageInstallTree(string stage, string portable)
    {
        CopyDirectory(portable, Path.Combine(stage, "opt", PackageName));
        var bin = Path.Combine(stage, "usr", "bin");
        Directory.CreateDirectory(bin);
        // The relative target resolves from usr/bin through ../.. to the stage root, so the link
        // works under any install root: usr/bin/samplex leads to opt/samplex/SampleX.Linux.
        File.CreateSymbolicLink(Path.Combine(bin, PackageName), $"../../opt/{PackageName}/{Executable}");
        var applications = Path.Combine(stage, "usr", "share", "applications");
        Directory.CreateDirectory(applications);
        File.WriteAllText(Path.Combine(applications, $"{PackageName}.desktop"), DesktopEntry);
        var icons = Path.Combine(stage, "usr", "share", "icons", "hicolor", "scalable", "apps");
        Directory.CreateDirectory(icons);
        File.WriteAllText(Path.Combine(icons, $"{PackageName}.svg"), Icon);
    }

    private static async Task<string?> TryCreateRpmAsync(string version, string rpmArch, string installTree, string topDirectory, string target, IPublishReporter reporter)
    {
        // Without rpmbuild the step only warns and writes no files.
        if (FindOnPath("rpmbuild") == null)
        {
            reporter.Warn("rpmbuild not found on PATH: skipping the RPM (install the rpm package to build it).");
            return null;
        }

        Directory.CreateDirectory(topDirectory);
        // RPM versions cannot contain '-', so 1.0.0-rc1 becomes 1.0.0~rc1, the same text
        // BuildAsync put into the planned file name.
        var rpmVersion = version.Replace('-', '~');
        var spec = Path.Combine(topDirectory, $"{PackageName}.spec");
        // AutoReqProv and the three %define lines turn off rpmbuild's automatic dependency scan,
        // post-install processing, debug package and build-id links for the prebuilt output.
        // %install copies the staged opt and usr folders into the build root.
        File.WriteAllText(spec, $$"""
            Name: {{PackageName}}
            Version: {{rpmVersion}}
            Release: 1
            Summary: {{Summary}}
            License: Proprietary
            AutoReqProv: no
            %define __os_install_post %{nil}
            %define debug_package %{nil}
            %define _build_id_links none

            %description
            SampleX packaged as a self-contained .NET application.

            %install
            mkdir -p %{buildroot}
            cp -a "{{installTree}}/opt" "{{installTree}}/usr" %{buildroot}/

            %files
            /opt/{{PackageName}}
            /usr/bin/{{PackageName}}
            /usr/share/applications/{{PackageName}}.desktop
            /usr/share/icons/hicolor/scalable/apps/{{PackageName}}.svg

            """);
        try
        {
            // _topdir keeps all of rpmbuild's working folders under staging/rpm, so the package
            // lands in RPMS/<arch>/ there.
            await RunAsync("rpmbuild", ["-bb", "--define", $"_topdir {topDirectory}", "--target", rpmArch, spec], reporter).ConfigureAwait(false);
            // This name must match the spec's Name-Version-Release.arch, or the move throws and
            // the RPM is skipped.
            File.Move(Path.Combine(topDirectory, "RPMS", rpmArch, $"{PackageName}-{rpmVersion}-1.{rpmArch}.rpm"), target, overwrite: true);
            return target;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // Tool start failures, non-zero exits and move errors end up here; any other exception
            // still stops the build.
            reporter.Warn($"RPM skipped: {ex.Message}");
            return null;
        }
    }

    private static async Task<string?> TryCreateAppImageAsync(string appDir, string target, string arch, bool required, IPublishReporter reporter)
    {
        // The full path found on PATH is what gets run, not the bare tool name.
        var tool = FindOnPath("appimagetool");
        try
        {
            // A missing tool is thrown as InvalidOperationException so that it takes the same
            // catch path as a failed run.
            if (tool == null) throw new InvalidOperationException("appimagetool not found on PATH.");
            // ARCH tells appimagetool the target architecture, using the RPM-style name such as
            // x86_64 or aarch64.
            await RunAsync(tool, [appDir, target], reporter, new Dictionary<string, string> { ["ARCH"] = arch }).ConfigureAwait(false);
            return target;
        }
        catch (InvalidOperationException ex) when (!required)
        {
            // Reached only when the AppImage is optional: a warning is reported and the result
            // path is null.
            reporter.Warn($"AppImage skipped: {ex.Message}");
            return null;
        }
        catch (InvalidOperationException ex)
        {
            // When the AppImage is required, the failure is rethrown wrapped, with the original
            // exception kept as the inner exception.
            throw new InvalidOperationException($"AppImage required but appimagetool failed: {ex.Message}", ex);
        }
    }

    private static async Task CreateTarGzAsync(string source, string target, bool includeBaseDirectory)
    {
        // File.Create truncates any earlier archive. The streams are disposed in reverse order, so
        // the gzip footer is written before the file closes.
        await using var file = File.Create(target);
        await using var gzip = new GZipStream(file, CompressionLevel.Optimal);
        await TarFile.CreateFromDirectoryAsync(source, gzip, includeBaseDirectory).ConfigureAwait(false);
    }

    /// <summary>Copies a folder tree; File.Copy keeps the unix modes, so the apphost stays executable.</summary>
    private static void CopyDirectory(string source, string target)
    {
        // Folders are created first, empty ones included, and then files are copied with
        // overwrite; files that only exist in the target are left in place.
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), overwrite: true);
        }
    }

    private static void SetMode(string path, string octal)
    {
        if (!OperatingSystem.IsWindows())
        {
            // The octal text is parsed in base 8, so "755" gives 493, which is rwxr-xr-x.
            File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32(octal, 8));
        }
    }

    /// <summary>
    /// Checks each PATH folder for a file with exactly this name and returns the first match. It
    /// returns null when PATH is unset or nothing matches.
    /// </summary>
    private static string? FindOnPath(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, tool))
            .FirstOrDefault(File.Exists);

    /// <summary>Runs a tool, sending its output lines to Info; a missing tool or a non-zero exit throws naming the tool.</summary>
    private static async Task RunAsync(string tool, IReadOnlyList<string> arguments, IPublishReporter reporter, IReadOnlyDictionary<string, string>? environment = null)
    {
        // UseShellExecute must be false for the streams to be redirected.
        var startInfo = new ProcessStartInfo(tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false
        };
        // ArgumentList passes each argument as one item, so paths with spaces need no quoting.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        // These entries are added on top of the inherited environment, replacing any variable with
        // the same name.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) startInfo.Environment[key] = value;
        // The echoed command line is only for display; its arguments are joined without quoting.
        reporter.Info($"> {tool} {string.Join(' ', arguments)}");

        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) reporter.Info(e.Data); };
        // Standard error lines also go to Info, so tool output never reaches Warn or Error.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) reporter.Info(e.Data); };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A tool that cannot be started becomes InvalidOperationException, which the RPM and
            // AppImage catch filters expect.
            throw new InvalidOperationException($"{tool} could not be started: {ex.Message}", ex);
        }
        // Closing standard input gives the tool end-of-input right away, so a prompt does not
        // block the build.
        process.StandardInput.Close();
        // The asynchronous reads start only after Start and before the wait, so output events
        // reach the reporter while the tool runs.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync().ConfigureAwait(false);
        // Any non-zero exit code throws; the output already reported is the only detail of the
        // failure.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{tool} failed with exit code {process.ExitCode}.");
        }
    }
}

/*
 * Runs the samplex-linux build command end to end against a throwaway repository holding a freshly
 * generated console app. Repository creates that app with dotnet new. Run invokes the command with
 * a chosen PATH and arguments. Tool runs the built artifacts, or inspection tools such as tar,
 * dpkg-deb and rpm, to check what was produced. Each test builds its own repository, so none
 * depends on another's output.
 */
using System.Diagnostics;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

/// <summary>nx samplex-linux build on a temp repository holding a tiny console project at the packager's SampleX path.</summary>
public class SampleXTests
{
    /// <summary>
    /// Captured once so tests can either put a directory in front of the inherited PATH or pass it
    /// on unchanged.
    /// </summary>
    private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH")!;

    private static string Repository()
    {
        var root = TempDir("{\"name\":\"SampleX\"}");
        // Generates the console project at SampleX/LinuxHost inside the repository; the default
        // console template prints Hello, World!, which the build test later expects from every
        // runnable artifact.
        var created = Exec(new ProcessStartInfo("dotnet", ["new", "console", "-n", "SampleX.Linux", "-o", "SampleX/LinuxHost"])
        {
            WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        });
        Assert.Equal(0, created.ExitCode);
        return root;
    }

    /// <summary>
    /// Runs an executable or tool with all three streams redirected and no working directory set,
    /// returning the same NxResult shape that Run yields.
    /// </summary>
    private static NxResult Tool(string file, params string[] args) =>
        Exec(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });

    [Fact]
    public void Build_makes_the_portable_folder_archive_deb_rpm_appdir_and_appimage()
    {
        var root = Repository();
        // The repository's stubs directory goes before the system PATH, so executables found there
        // are picked over installed ones.
        var result = Run(root, new Dictionary<string, string> { ["PATH"] = $"{Path.Combine(RepoRoot, "stubs")}:{SystemPath}" },
            "samplex-linux", "build", "--runtime", "linux-x64", "--version", "1.2.3");
        Assert.True(result.ExitCode == 0 && result.Has("SampleX Linux 构建完成 (linux-x64)"), result.Output);
        var output = Path.Combine(root, "artifacts/samplex-linux/linux-x64");

        Assert.Equal("Hello, World!", Tool(Path.Combine(output, "portable/SampleX.Linux")).Output.Trim());
        // tar -tzf lists one archive member per line, and Contains on the split array needs an
        // exact line, so the executable must sit at the archive's top level.
        Assert.Contains("SampleX.Linux", Tool("tar", "-tzf", Path.Combine(output, "SampleX-linux-x64.tar.gz")).Output.Split('\n'));
        var deb = Path.Combine(output, "samplex_1.2.3_amd64.deb");
        // dpkg-deb -f prints one 'Field: value' line per requested field; stripping the three
        // labels leaves just the values on separate lines.
        Assert.Equal("samplex\n1.2.3\namd64", Tool("dpkg-deb", "-f", deb, "Package", "Version", "Architecture").Output.Trim().Replace("Package: ", "").Replace("Version: ", "").Replace("Architecture: ", ""));
        var contents = Tool("dpkg-deb", "-c", deb).Output;
        Assert.Contains("./opt/samplex/SampleX.Linux", contents);
        // The /usr/bin entry must be a relative symlink into /opt, which dpkg-deb -c shows with an
        // arrow.
        Assert.Contains("./usr/bin/samplex -> ../../opt/samplex/SampleX.Linux", contents);
        Assert.Contains("./usr/share/applications/samplex.desktop", contents);

        // Architecture names differ per format: the linux-x64 runtime becomes amd64 in the deb
        // name but x86_64 in the rpm and AppImage names.
        var rpmInfo = Tool("rpm", "-qip", Path.Combine(output, "samplex-1.2.3-1.x86_64.rpm")).Output;
        Assert.Matches(@"Version\s*: 1\.2\.3", rpmInfo);
        Assert.Matches(@"Architecture\s*: x86_64", rpmInfo);
        Assert.Equal("Hello, World!", Tool(Path.Combine(output, "SampleX.AppDir/AppRun")).Output.Trim());
        Assert.Equal("Hello, World!", Tool(Path.Combine(output, "SampleX-1.2.3-x86_64.AppImage")).Output.Trim());
        Assert.True(File.Exists(Path.Combine(output, "SampleX-linux-x64.AppDir.tar.gz")));
    }

    [Fact]
    public void Switches_drop_outputs_and_a_missing_appimagetool_warns_or_fails()
    {
        var root = Repository();
        // Plain system PATH without the stubs directory, so appimagetool is not found in this
        // test.
        var env = new Dictionary<string, string> { ["PATH"] = SystemPath };
        var result = Run(root, env, "samplex-linux", "build", "--runtime", "linux-x64", "--no-rpm", "--no-archive");
        Assert.True(result.ExitCode == 0 && result.Has("AppImage skipped: appimagetool not found on PATH."), result.Output);
        Assert.DoesNotContain("RPM:", result.Output);
        Assert.DoesNotContain("tar.gz:", result.Output);
        Assert.DoesNotContain("AppImage:", result.Output);
        var output = Path.Combine(root, "artifacts/samplex-linux/linux-x64");
        // Archives and rpms must both be absent, while the deb is still built, under the default
        // version 1.0.0 because no --version was given.
        Assert.Empty(Directory.GetFiles(output, "*.tar.gz").Concat(Directory.GetFiles(output, "*.rpm")));
        Assert.True(File.Exists(Path.Combine(output, "samplex_1.0.0_amd64.deb")));

        // Same build with --require-appimage: the missing tool now causes a failure with exit code
        // 1 instead of a warning.
        var required = Run(root, env, "samplex-linux", "build", "--runtime", "linux-x64", "--no-rpm", "--no-archive", "--require-appimage");
        Assert.True(required.ExitCode == 1 && required.Has("SampleX Linux 构建失败:") && required.Has("appimagetool"), required.Output);
    }

    [Fact]
    public void Dry_run_writes_nothing_and_bad_input_fails()
    {
        var root = Repository();
        // --output is taken relative to the repository; the dry run must print the publish command
        // and a deb name with the given version, yet never create that folder.
        var dry = Run(root, "samplex-linux", "build", "--dry-run", "--output", "out", "--version", "2.3.4");
        Assert.True(dry.ExitCode == 0 && dry.Has("Dry run: dotnet publish") && dry.Has("samplex_2.3.4_"), dry.Output);
        Assert.False(Directory.Exists(Path.Combine(root, "out")));

        var windows = Run(root, "samplex-linux", "build", "--runtime", "win-x64", "--dry-run");
        Assert.True(windows.ExitCode == 1 && windows.Has("Unsupported runtime identifier 'win-x64'"), windows.Output);
        // A bare temp directory holds no SampleX.Linux project, so the command fails even in
        // dry-run mode.
        var empty = Run(TempDir(), "samplex-linux", "build", "--dry-run");
        Assert.True(empty.ExitCode == 1 && empty.Has("SampleX Linux project not found"), empty.Output);
    }
}

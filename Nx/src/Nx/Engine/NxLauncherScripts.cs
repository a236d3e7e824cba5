/*
 * Generates a bash launcher and a PowerShell launcher for a project root, so that running nx there
 * reaches a CLI no older than a required version. Each template holds a __MIN_VERSION__
 * placeholder, and the Build methods fill it with a trimmed version. WriteLauncherScripts picks
 * that version, either the caller's or this assembly's own normalized version. It writes a file
 * only when the target is absent, or when it is an earlier generated launcher that may be
 * overwritten. Recognition relies on the marker comment near the top of both templates, so the
 * templates and IsRecognizedLauncherScript must stay in step.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace Nx.Engine
{
    internal static class NxLauncherScripts
    {
        /// <summary>
        /// Bash launcher whose PROJECT_ROOT is the script's own folder. It first looks for a source
        /// checkout of the CLI: the source-root variable, then three fixed relative paths. The
        /// first one found is run with dotnet run, and the script exits with its code. Otherwise
        /// the required version is resolved, the global tool is updated once if older, and
        /// arguments go to dotnet nx, then to an nx on PATH that is not this script, else it exits
        /// 1. Cleaning turns "v1.2.3-beta+abc" into "1.2.3". An empty left side counts as older
        /// than any non-empty right, so the first scanned version replaces the empty start.
        /// </summary>
        private const string BashScriptTemplate = """
#!/bin/bash
# NextUI CLI Jump Script

PROJECT_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
NEXTUI_CLI_MIN_VERSION="${NEXTUI_CLI_MIN_VERSION:-__MIN_VERSION__}"

clean_version() {
    local value="$1"
    value="${value%%+*}"
    value="${value%%-*}"
    value="${value#[vV]}"
    echo "$value"
}

version_less() {
    local left="$(clean_version "$1")"
    local right="$(clean_version "$2")"
    [ -z "$left" ] && [ -n "$right" ] && return 0
    [ -z "$right" ] && return 1

    local left_major=0 left_minor=0 left_patch=0
    local right_major=0 right_minor=0 right_patch=0
    IFS=. read -r left_major left_minor left_patch _ <<< "$left"
    IFS=. read -r right_major right_minor right_patch _ <<< "$right"
    left_major="${left_major:-0}"; left_minor="${left_minor:-0}"; left_patch="${left_patch:-0}"
    right_major="${right_major:-0}"; right_minor="${right_minor:-0}"; right_patch="${right_patch:-0}"

    [ "$left_major" -lt "$right_major" ] && return 0
    [ "$left_major" -gt "$right_major" ] && return 1
    [ "$left_minor" -lt "$right_minor" ] && return 0
    [ "$left_minor" -gt "$right_minor" ] && return 1
    [ "$left_patch" -lt "$right_patch" ] && return 0
    return 1
}

resolve_required_cli_version() {
    if [ -n "$NEXTUI_CLI_MIN_VERSION" ]; then
        echo "$NEXTUI_CLI_MIN_VERSION"
        return
    fi

    local found=""
    while IFS= read -r -d '' file; do
        while IFS= read -r version; do
            case "$version" in
                ""|*"*"*|*"["*) continue ;;
            esac
            if [[ "$version" == *'$('* ]]; then
                continue
            fi

            version="$(clean_version "$version")"
            if version_less "$found" "$version"; then
                found="$version"
            fi
        done < <(grep -Eo '<PackageReference[^>]+Include="NextUI\.[^"]+"[^>]+Version="[^"]+"' "$file" 2>/dev/null | sed -E 's/.*Version="([^"]+)".*/\1/')
    done < <(find "$PROJECT_ROOT" \( -name '*.csproj' -o -name '*.props' \) \
        -not -path '*/bin/*' \
        -not -path '*/obj/*' \
        -not -path '*/.git/*' \
        -print0 2>/dev/null)

    echo "$found"
}

run_source_cli_if_available() {
    local candidates=()
    if [ -n "${NEXTUI_SOURCE_ROOT:-}" ]; then
        candidates+=("$NEXTUI_SOURCE_ROOT/src/NextUI.Cli/Nx.csproj")
    fi

    candidates+=(
        "$PROJECT_ROOT/src/NextUI.Cli/Nx.csproj"
        "$PROJECT_ROOT/../nextui/src/NextUI.Cli/Nx.csproj"
        "$PROJECT_ROOT/../../nextui/src/NextUI.Cli/Nx.csproj"
    )

    local source_cli
    for source_cli in "${candidates[@]}"; do
        if [ -f "$source_cli" ]; then
            NX_BOOTSTRAP_DISABLE_WORKLOAD_RESOLVER=1 \
            MSBuildEnableWorkloadResolver=false \
            dotnet run --project "$source_cli" -- "$@"
            exit $?
        fi
    done
}

read_dotnet_nx_version() {
    dotnet nx --version 2>/dev/null | head -n 1
}

try_update_global_tool() {
    local required="$1"
    [ -z "$required" ] && return 1

    local args=(tool update -g NextUI.Cli --version "$required")
    if [ -d "$HOME/local-nuget" ]; then
        args+=(--add-source "$HOME/local-nuget")
    fi
    args+=(--add-source "https://nuget.packages.example/v3/index.json" --ignore-failed-sources)

    dotnet "${args[@]}" >/dev/null 2>&1
}

run_source_cli_if_available "$@"

required_version="$(resolve_required_cli_version)"
installed_version="$(read_dotnet_nx_version)"

if [ -n "$required_version" ] && version_less "$installed_version" "$required_version"; then
    echo "NextUI CLI $installed_version is older than the project-required $required_version. Updating global NextUI.Cli..." >&2
    try_update_global_tool "$required_version"
    installed_version="$(read_dotnet_nx_version)"

    if version_less "$installed_version" "$required_version"; then
        echo "Error: NextUI CLI $installed_version is older than required $required_version." >&2
        echo "Run: dotnet tool update -g NextUI.Cli --version $required_version --add-source https://nuget.packages.example/v3/index.json" >&2
        echo "Or set NEXTUI_SOURCE_ROOT to a NextUI source checkout containing src/NextUI.Cli/Nx.csproj." >&2
        exit 1
    fi
fi

if dotnet nx --version >/dev/null 2>&1; then
    dotnet nx "$@"
    exit $?
fi

global_nx="$(command -v nx 2>/dev/null || true)"
if [ -n "$global_nx" ] && [ "$global_nx" != "$0" ]; then
    global_version="$("$global_nx" --version 2>/dev/null | head -n 1 || true)"
    if [ -n "$required_version" ] && version_less "$global_version" "$required_version"; then
        echo "Error: nx at $global_nx is version $global_version, older than required $required_version." >&2
        exit 1
    fi

    "$global_nx" "$@"
    exit $?
fi

echo "Error: NextUI CLI tool not found. Please install it via 'dotnet tool install -g NextUI.Cli' or run from NextUI source tree."
exit 1
""";

        /// <summary>
        /// PowerShell counterpart with the same order of steps. The required version is the
        /// environment variable, else the baked-in value, else the highest plain Version among
        /// matching PackageReference entries; wildcards, ranges and MSBuild properties are skipped.
        /// Test-VersionLess splits on dots, treats non-numeric parts as 0 and pads to three parts.
        /// So "1.2" compares as 1.2.0 and is older than "1.10", because 2 is less than 10
        /// numerically. The source-checkout branch sets the two workload variables in the process
        /// environment, and the local package folder is looked up under USERPROFILE.
        /// </summary>
        private const string PowerShellScriptTemplate = """
# NextUI CLI Jump Script for PowerShell
$ProjectRoot = Split-Path -Parent $MyInvocation.MyCommand.Definition
$NextUICliMinVersion = if ($env:NEXTUI_CLI_MIN_VERSION) { $env:NEXTUI_CLI_MIN_VERSION } else { "__MIN_VERSION__" }

function Clean-Version([string]$Value) {
    if ([string]::IsNullOrWhiteSpace($Value)) { return "" }
    return (($Value -split "[+-]")[0]).TrimStart("v", "V")
}

function Test-VersionLess([string]$Left, [string]$Right) {
    $leftClean = Clean-Version $Left
    $rightClean = Clean-Version $Right
    if ([string]::IsNullOrWhiteSpace($leftClean) -and -not [string]::IsNullOrWhiteSpace($rightClean)) { return $true }
    if ([string]::IsNullOrWhiteSpace($rightClean)) { return $false }

    $leftParts = @($leftClean.Split(".") | ForEach-Object { if ($_ -match "^\d+$") { [int]$_ } else { 0 } })
    $rightParts = @($rightClean.Split(".") | ForEach-Object { if ($_ -match "^\d+$") { [int]$_ } else { 0 } })
    while ($leftParts.Count -lt 3) { $leftParts += 0 }
    while ($rightParts.Count -lt 3) { $rightParts += 0 }

    for ($i = 0; $i -lt 3; $i++) {
        if ($leftParts[$i] -lt $rightParts[$i]) { return $true }
        if ($leftParts[$i] -gt $rightParts[$i]) { return $false }
    }

    return $false
}

function Resolve-RequiredCliVersion {
    if (-not [string]::IsNullOrWhiteSpace($NextUICliMinVersion)) {
        return $NextUICliMinVersion
    }

    $found = ""
    $files = Get-ChildItem -Path $ProjectRoot -Recurse -File -Include *.csproj,*.props -ErrorAction SilentlyContinue |
        Where-Object { $_.FullName -notmatch "[\\/](bin|obj|\.git)[\\/]" }

    foreach ($file in $files) {
        $matches = Select-String -Path $file.FullName -Pattern '<PackageReference[^>]+Include="NextUI\.[^"]+"[^>]+Version="([^"]+)"' -AllMatches -ErrorAction SilentlyContinue
        foreach ($match in $matches.Matches) {
            $version = $match.Groups[1].Value
            if ([string]::IsNullOrWhiteSpace($version) -or $version.Contains("*") -or $version.Contains('$(') -or $version.Contains("[")) {
                continue
            }

            $version = Clean-Version $version
            if (Test-VersionLess $found $version) {
                $found = $version
            }
        }
    }

    return $found
}

function Invoke-SourceCliIfAvailable([string[]]$ForwardArgs) {
    $candidates = @()
    if (-not [string]::IsNullOrWhiteSpace($env:NEXTUI_SOURCE_ROOT)) {
        $candidates += Join-Path $env:NEXTUI_SOURCE_ROOT "src/NextUI.Cli/Nx.csproj"
    }

    $candidates += @(
        (Join-Path $ProjectRoot "src/NextUI.Cli/Nx.csproj"),
        (Join-Path $ProjectRoot "../nextui/src/NextUI.Cli/Nx.csproj"),
        (Join-Path $ProjectRoot "../../nextui/src/NextUI.Cli/Nx.csproj")
    )

    foreach ($sourceCli in $candidates) {
        if (Test-Path $sourceCli) {
            $env:NX_BOOTSTRAP_DISABLE_WORKLOAD_RESOLVER = "1"
            $env:MSBuildEnableWorkloadResolver = "false"
            dotnet run --project $sourceCli -- @ForwardArgs
            exit $LASTEXITCODE
        }
    }
}

function Get-DotnetNxVersion {
    $output = dotnet nx --version 2>$null
    if ($LASTEXITCODE -eq 0 -and $output) {
        return ($output | Select-Object -First 1)
    }

    return ""
}

function Try-UpdateGlobalTool([string]$RequiredVersion) {
    if ([string]::IsNullOrWhiteSpace($RequiredVersion)) { return }

    $arguments = @("tool", "update", "-g", "NextUI.Cli", "--version", $RequiredVersion)
    $localSource = Join-Path $env:USERPROFILE "local-nuget"
    if (Test-Path $localSource) {
        $arguments += @("--add-source", $localSource)
    }

    $arguments += @("--add-source", "https://nuget.packages.example/v3/index.json", "--ignore-failed-sources")
    dotnet @arguments *> $null
}

Invoke-SourceCliIfAvailable $args

$requiredVersion = Resolve-RequiredCliVersion
$installedVersion = Get-DotnetNxVersion

if (-not [string]::IsNullOrWhiteSpace($requiredVersion) -and (Test-VersionLess $installedVersion $requiredVersion)) {
    Write-Error "NextUI CLI $installedVersion is older than the project-required $requiredVersion. Updating global NextUI.Cli..."
    Try-UpdateGlobalTool $requiredVersion
    $installedVersion = Get-DotnetNxVersion

    if (Test-VersionLess $installedVersion $requiredVersion) {
        Write-Error "NextUI CLI $installedVersion is older than required $requiredVersion."
        Write-Error "Run: dotnet tool update -g NextUI.Cli --version $requiredVersion --add-source https://nuget.packages.example/v3/index.json"
        Write-Error "Or set NEXTUI_SOURCE_ROOT to a NextUI source checkout containing src/NextUI.Cli/Nx.csproj."
        exit 1
    }
}

$null = dotnet nx --version 2>$null
if ($LASTEXITCODE -eq 0) {
    dotnet nx $args
    exit $LASTEXITCODE
}

$globalNx = Get-Command nx -ErrorAction SilentlyContinue
if ($globalNx) {
    $globalVersion = & $globalNx.Source --version 2>$null | Select-Object -First 1
    if (-not [string]::IsNullOrWhiteSpace($requiredVersion) -and (Test-VersionLess $globalVersion $requiredVersion)) {
        Write-Error "nx at $($globalNx.Source) is version $globalVersion, older than required $requiredVersion."
        exit 1
    }

    & $globalNx.Source $args
    exit $LASTEXITCODE
}

Write-Error "Error: NextUI CLI tool not found. Please install it via 'dotnet tool install -g NextUI.Cli' or run from NextUI source tree."
exit 1
""";

        internal static string GetCurrentCliSemanticVersion()
        {
            string? attributedVersion = typeof(NxLauncherScripts)
                .Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion;
            if (string.IsNullOrWhiteSpace(attributedVersion))
            {
                attributedVersion = typeof(NxLauncherScripts).Assembly.GetName().Version?.ToString();
            }

            return NormalizeSemanticVersion(attributedVersion);
        }

        /// <summary>
        /// A null or whitespace-only minimum becomes an empty string, which leaves the script's
        /// default empty. The script then scans project files at run time, unless the environment
        /// variable is set, since that variable overrides the baked-in value. The template contains
        /// the placeholder once.
        /// </summary>
        internal static string BuildBashScript(string? minimumVersion = null)
        {
            return BashScriptTemplate.Replace("__MIN_VERSION__", minimumVersion?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Same substitution as BuildBashScript, so WriteLauncherScripts gives both files the same
        /// minimum.
        /// </summary>
        internal static string BuildPowerShellScript(string? minimumVersion = null)
        {
            return PowerShellScriptTemplate.Replace("__MIN_VERSION__", minimumVersion?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Bash output has to be requested, while PowerShell output is on by default. An existing
        /// file that is not a recognized launcher is never replaced, even with
        /// overwriteRecognizedScripts set.
        /// </summary>
        internal static void WriteLauncherScripts(
            string rootDirectory,
            bool includeBash,
            bool includePowerShell = true,
            bool overwriteRecognizedScripts = false,
            string? minimumVersion = null)
        {
            // A blank minimum pins the scripts to this CLI's own normalized version. In that case
            // the scripts scan project files only if both assembly version sources are blank too.
            string requiredVersion = string.IsNullOrWhiteSpace(minimumVersion)
                ? GetCurrentCliSemanticVersion()
                : minimumVersion.Trim();

            if (includeBash)
            {
                // The bash launcher has no extension, so it runs as ./nx from the root.
                string bashPath = Path.Combine(rootDirectory, "nx");
                if (ShouldWriteLauncher(bashPath, overwriteRecognizedScripts))
                {
                    File.WriteAllText(bashPath, BuildBashScript(requiredVersion));
                    // Passes chmod +x to Shell.Run after the write, since the mode can only be set
                    // on an existing file. This happens only when the file was actually written.
                    Shell.Run("chmod", new[] { "+x", bashPath });
                }
            }

            if (!includePowerShell)
            {
                return;
            }

            string powerShellPath = Path.Combine(rootDirectory, "nx.ps1");
            // The PowerShell file is checked on its own, so one launcher may be replaced while the
            // other is left untouched.
            if (ShouldWriteLauncher(powerShellPath, overwriteRecognizedScripts))
            {
                File.WriteAllText(powerShellPath, BuildPowerShellScript(requiredVersion));
            }
        }

        internal static bool IsRecognizedLauncherScript(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            using var reader = File.OpenText(path);
            for (int i = 0; i < 5 && !reader.EndOfStream; i++)
            {
                string? line = reader.ReadLine();
                if (line?.Contains("NextUI CLI Jump Script", StringComparison.Ordinal) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An absent file is written. A present file is skipped unless overwriting is allowed and
        /// the file is recognized as a launcher. For example, an existing hand-written nx stays
        /// untouched whatever the flag says.
        /// </summary>
        private static bool ShouldWriteLauncher(string path, bool overwriteRecognizedScripts)
        {
            return !File.Exists(path) || (overwriteRecognizedScripts && IsRecognizedLauncherScript(path));
        }

        /// <summary>
        /// Strips every leading v or V first, then cuts at the earliest '+' or '-'. For example "
        /// v2.0.1+build-5" trims to "2.0.1+build-5", then cuts at index 5 to give "2.0.1". This is
        /// the same result the scripts' own cleaning produces.
        /// </summary>
        private static string NormalizeSemanticVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return string.Empty;
            }

            string normalized = version.Trim().TrimStart('v', 'V');
            int suffixIndex = normalized.IndexOfAny(new[] { '+', '-' });
            if (suffixIndex >= 0)
            {
                normalized = normalized.Substring(0, suffixIndex);
            }

            return normalized;
        }
    }
}

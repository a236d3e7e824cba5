#!/usr/bin/env bash
# Builds everything and runs every test. The last line is the total: "tests: N passed, N failed".
#   - NextUI.Workspace.sln (NextUI.Publish, nx, the example) with dotnet test;
#   - TELLETRA (net48) under Mono with xunit's console runner, on an Xvfb display, with
#     stubs/ptyshim.so preloaded so Mono's SerialPort can open the tests' pseudo-terminals.
set -uo pipefail
cd "$(dirname "$0")"
export NO_COLOR=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

dotnet build NextUI.Workspace.sln -c Debug -v quiet -nologo || exit 1
dotnet build Nx/tests/TELLETRA.Tests/TELLETRA.Tests.csproj -c Release -v quiet -nologo || exit 1
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl || exit 1

log=$(mktemp)
dotnet test NextUI.Workspace.sln -c Debug --no-build 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{s+=$2} END{print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{s+=$2} END{print s+0}')

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
LD_PRELOAD="$PWD/stubs/ptyshim.so" xvfb-run -a -s "-screen 0 1024x768x24" \
    mono "$runner" Nx/tests/TELLETRA.Tests/bin/Release/net48/TELLETRA.Tests.dll -noshadow 2>&1 | tee "$log"
[ "${PIPESTATUS[0]}" -eq 0 ] || status=1
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -n 1)
if [ -z "$summary" ]; then
    status=1
    failed=$((failed + 1))
else
    read -r total errors bad skipped < <(echo "$summary" | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/')
    passed=$((passed + total - errors - bad - skipped))
    failed=$((failed + errors + bad))
fi
rm -f "$log"

echo "tests: $passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]

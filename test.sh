#!/usr/bin/env bash
# Builds everything and runs every test. The last line is the total: "tests: N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
export NO_COLOR=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

dotnet build NextUI.Workspace.sln -c Debug -v quiet -nologo || exit 1

log=$(mktemp)
dotnet test NextUI.Workspace.sln -c Debug --no-build 2>&1 | tee "$log"
status=${PIPESTATUS[0]}

passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{s+=$2} END{print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{s+=$2} END{print s+0}')
rm -f "$log"
echo "tests: $passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]

#!/usr/bin/env bash
# Builds the whole solution and runs every test under Mono (arguments go on to xunit, e.g. -method filters); prints
# "N passed, N failed".
set -u
cd "$(dirname "$0")"
dotnet build ChargingStation.sln -nologo -v q -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }
gcc -shared -fPIC -O2 -o stubs/WinCEPaths/libwinpaths.so stubs/WinCEPaths/winpaths.c -ldl || exit 1
mkdir -p tests/bin/Debug/net48 && cp -r flash/. tests/bin/Debug/net48/
source stubs/Devices/start-lines.sh
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$(mktemp)
winpaths="$PWD/stubs/WinCEPaths/libwinpaths.so"
(cd tests/bin/Debug/net48 && timeout 1500 xvfb-run -a env LD_PRELOAD="$winpaths ${LD_PRELOAD:-}" mono "$runner" ChargingStation.Tests.dll -noappdomain -parallel none "$@") 2>&1 | tee "$out"
stop_lines
line=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$out" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
if [ -z "$line" ]; then echo "0 passed, 1 failed"; exit 1; fi
failed=$((failed + errors)); passed=$((total - failed - skipped))
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$total" -gt 0 ]

#!/usr/bin/env bash
# Starts the station: the serial lines with the device stand-in, the central-system stand-in, and the Operations
# program in its flash folder (default ./run, a copy of flash/), on this display (under xvfb-run when there is none).
# The stand-ins end when the program ends.
set -u
cd "$(dirname "$0")"
repo=$PWD
run=${1:-$repo/run}
dotnet build ChargingStation.sln -nologo -v q -clp:ErrorsOnly || exit 1
gcc -shared -fPIC -O2 -o stubs/WinCEPaths/libwinpaths.so stubs/WinCEPaths/winpaths.c -ldl || exit 1
mkdir -p "$run" && cp -rn flash/. "$run"/
LINES_DIR=$run source stubs/Devices/start-lines.sh
mono stubs/CentralSystem/bin/Debug/net48/CentralSystem.exe 8090 stubs/CentralSystem > "$run/centralsystem.log" 2>&1 &
central=$!
trap 'kill $central 2>/dev/null; stop_lines' EXIT
echo "device commands: echo 'plug 1' > $run/devices.in (output in $run/devices.log); central system: $run/centralsystem.log"
display=; [ -n "${DISPLAY:-}" ] || display="xvfb-run -a"
(cd "$run" && $display env LD_PRELOAD="$repo/stubs/WinCEPaths/libwinpaths.so ${LD_PRELOAD:-}" \
    mono "$repo/Operations/bin/Debug/net48/Operations.exe")

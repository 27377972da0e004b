# Starts the stand-in for the devices on the station's serial lines (see Program.cs): builds the pty shim (ptyshim.c,
# loaded with LD_PRELOAD so Mono's SerialPort can open a pty), makes the Modbus line with socat - linked as COM3 in the
# given folder, the working folder of the station program - and the RFID reader's line COM2 the same way, and runs the
# device stand-in on their far ends.
#   source stubs/Devices/start-lines.sh   (test.sh) folder $LINES_DIR or tests/bin/Debug/net48; the stand-in runs in
#                                         the background, reads its commands from <folder>/devices.in (a FIFO) and
#                                         prints to <folder>/devices.log; stop_lines stops it.
#   bash stubs/Devices/start-lines.sh <folder>   the stand-in runs in the foreground and reads commands typed in.
_dev_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)

start_lines() {
    local dir=$1
    mkdir -p "$_dev_dir/bin" "$dir"
    gcc -shared -fPIC -O2 -o "$_dev_dir/bin/libptyshim.so" "$_dev_dir/ptyshim.c" -ldl || return 1
    [ -f "$_dev_dir/bin/Debug/net48/Devices.exe" ] || dotnet build "$_dev_dir/Devices.csproj" -nologo -v q || return 1
    export LD_PRELOAD="$_dev_dir/bin/libptyshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
    rm -f "$dir/COM3" "$dir/COM3.devices"
    socat pty,raw,echo=0,link="$dir/COM3" pty,raw,echo=0,link="$dir/COM3.devices" &
    _socat_pid=$!
    # the RFID reader's line, COM2 (Peripherals.Rfid.RfidReader.PortName)
    rm -f "$dir/COM2" "$dir/COM2.devices"
    socat pty,raw,echo=0,link="$dir/COM2" pty,raw,echo=0,link="$dir/COM2.devices" &
    _socat_rfid_pid=$!
    for _ in $(seq 50); do [ -e "$dir/COM3" ] && [ -e "$dir/COM3.devices" ] && [ -e "$dir/COM2" ] && [ -e "$dir/COM2.devices" ] && break; sleep 0.1; done
}

stop_lines() {
    kill ${_devices_pid:-} ${_socat_pid:-} ${_socat_rfid_pid:-} 2>/dev/null
    [ -n "${_devices_fd:-}" ] && exec {_devices_fd}>&-
    LD_PRELOAD=${LD_PRELOAD:-}
    LD_PRELOAD=${LD_PRELOAD#"$_dev_dir/bin/libptyshim.so"}
    LD_PRELOAD=${LD_PRELOAD#:}
    [ -n "$LD_PRELOAD" ] || unset LD_PRELOAD
    _devices_pid= _socat_pid= _socat_rfid_pid= _devices_fd=
}

if [ "${BASH_SOURCE[0]}" = "$0" ]; then
    start_lines "${1:-.}" || exit 1
    trap stop_lines EXIT
    mono "$_dev_dir/bin/Debug/net48/Devices.exe" "${1:-.}/COM3.devices"
else
    _lines_dir=${LINES_DIR:-tests/bin/Debug/net48}
    if start_lines "$_lines_dir"; then
        rm -f "$_lines_dir/devices.in"
        mkfifo "$_lines_dir/devices.in"
        # held open here, so the stand-in never reads the end of its input between two commands
        exec {_devices_fd}<>"$_lines_dir/devices.in"
        mono "$_dev_dir/bin/Debug/net48/Devices.exe" "$_lines_dir/COM3.devices" <"$_lines_dir/devices.in" >"$_lines_dir/devices.log" 2>&1 &
        _devices_pid=$!
        for _ in $(seq 150); do grep -q 'devices ready' "$_lines_dir/devices.log" 2>/dev/null && break; sleep 0.1; done
    else
        echo "start-lines: could not start the device lines" >&2
    fi
fi

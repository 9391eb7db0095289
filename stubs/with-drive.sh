#!/usr/bin/env bash
# Runs a command with the drive stand-in on a serial line: socat links two ptys, drive.py
# (pymodbus) answers on one end, and the command gets the other end in INVERTER_PORT, with
# ptyioctl.so preloaded so that Mono's SerialPort opens it. Both end when the command ends.
set -u
here=$(cd "$(dirname "$0")" && pwd)
line=$(mktemp -d)
gcc -shared -fPIC -O2 -o "$line/ptyioctl.so" "$here/ptyioctl.c" -ldl || exit 1
socat pty,raw,echo=0,link="$line/com" pty,raw,echo=0,link="$line/drive" &
socat_pid=$!
for i in $(seq 50); do [ -e "$line/drive" ] && break; sleep 0.1; done
/usr/bin/python3 "$here/drive.py" "$line/drive" "$here/../src/App.config" &
drive_pid=$!
trap 'kill $drive_pid $socat_pid 2>/dev/null; wait 2>/dev/null; rm -rf "$line"' EXIT
trap 'exit 1' INT TERM
sleep 1
export INVERTER_PORT="$line/com"
LD_PRELOAD="$line/ptyioctl.so" "$@"

#!/usr/bin/env bash
# Starts the program against the drive stand-in: builds it, copies it to a folder of its own
# with PortNo pointed at the stand-in's pty for this run, and runs it under Mono.
set -u
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/../src" -nologo -v q || exit 1
run=$(mktemp -d)
cp "$here"/../src/bin/Debug/net48/WindowsFormsApplication1.exe* "$run/"
exec bash "$here/with-drive.sh" bash -c 'sed -i "s|key=\"PortNo\" value=\"[^\"]*\"|key=\"PortNo\" value=\"$INVERTER_PORT\"|" "$0/WindowsFormsApplication1.exe.config" && mono "$0/WindowsFormsApplication1.exe"; rc=$?; rm -rf "$0"; exit $rc' "$run"

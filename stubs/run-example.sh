#!/usr/bin/env bash
# Runs examples/TimeChangeWatch against a private bus at unix:path=/tmp/kiosk-system-bus, served by the
# timedate1 stand-in in stubs/Timedated; when the example ends (Ctrl+C or SIGTERM), ends both.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/Timedated -nologo -v q
dotnet build examples/TimeChangeWatch -nologo -v q
socket=/tmp/kiosk-system-bus
export DBUS_SYSTEM_BUS_ADDRESS="unix:path=$socket"
rm -f "$socket"
bus_pid=$(dbus-daemon --session --address="$DBUS_SYSTEM_BUS_ADDRESS" --fork --print-pid)
dotnet stubs/Timedated/bin/Debug/net10.0/Timedated.dll &
stub_pid=$!
trap 'kill "$stub_pid" "$bus_pid" 2>/dev/null || true' EXIT
until busctl --system status org.freedesktop.timedate1 >/dev/null 2>&1; do kill -0 "$stub_pid"; sleep 0.2; done
dotnet examples/TimeChangeWatch/bin/Debug/net10.0/TimeChangeWatch.dll &
example_pid=$!
trap 'kill "$example_pid" 2>/dev/null || true' INT TERM
wait "$example_pid" || wait "$example_pid" || true

#!/usr/bin/env bash
# Starts the app under Xvfb with its stand-ins: the stand-in web API / Firebase server
# (stubs/api-server, port 5180) and, through the settings, the stand-in avatar player.
# Usage: ./start.sh            (DISPLAY is used when set, else Xvfb is started on :99)
# The app runs inside its own D-Bus session, where xdg-desktop-portal serves its file picker.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p "$HOME/.local/share" "$HOME/Documents"
mkdir -p .packages-local && dotnet pack stubs/Silk.NET.WebGPU.Extensions.WGPU -o .packages-local -nologo -v q
dotnet build src -nologo -v q
cp stubs/api-server/appsettings.local.json src/bin/Debug/net10.0/
python3 stubs/api-server/server.py --port 5180 &
server=$!
trap 'kill $server 2>/dev/null; [ -n "${xvfb:-}" ] && kill $xvfb 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x800x24 & xvfb=$!
  export DISPLAY=:99
  sleep 1
fi
dbus-run-session -- dotnet src/bin/Debug/net10.0/BellaLio.App.dll

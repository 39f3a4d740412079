#!/usr/bin/env bash
# Starts the launcher against the stand-ins: the update server (update_server.py) publishing
# the sample release (or RELEASE=folder), with the stand-in ClassicUO client built into it.
# Arguments go to the update server, e.g. stubs/start.sh --version 1.0.1 --archives-only
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q src/UOMirrorLauncher.csproj
dotnet build -nologo -v q stubs/ClassicUO/ClassicUO.csproj
python3 stubs/update_server.py "${RELEASE:-stubs/release}" "$@" &
server=$!
trap 'kill $server' EXIT
sleep 1
launcher=(mono src/bin/Debug/net48/UOMirrorLauncher.exe)
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${launcher[@]}"; else "${launcher[@]}"; fi

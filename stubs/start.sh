#!/usr/bin/env bash
# Builds the launcher and the BeautyClient stand-in, serves a small sample client folder with the
# update server stand-in on 127.0.0.1:18080 (the address in config.json), and runs the launcher
# from its build output under Mono. The server stops when the launcher ends.
set -eu
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q src/Launcher/Launcher.csproj
dotnet build -c Release -nologo -v q stubs/BeautyClient/BeautyClient.csproj
client=$(mktemp -d)
mkdir "$client/Skin"
cp stubs/BeautyClient/bin/Release/net48/BeautyClient.exe "$client"
echo "美魔方" > "$client/readme.txt"
echo "body { margin: 0; }" > "$client/Skin/main.css"
python3 stubs/update_server.py 18080 "$client" 1 & server=$!
trap 'kill $server; rm -rf "$client"' EXIT
cd src/Launcher/bin/Release/net48
if [ -n "${DISPLAY:-}" ]; then
	MONO_IOMAP=all mono Launcher.exe
else
	MONO_IOMAP=all xvfb-run -a mono Launcher.exe
fi

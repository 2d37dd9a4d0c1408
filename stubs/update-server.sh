#!/bin/bash
# Stand-in for the update host, a plain static file host (see README). Usage: stubs/update-server.sh DIR PORT
set -e
DIR=$(realpath -m "$1"); PORT=$2; ROOT=$(dirname "$0")/..
mkdir -p "$DIR/install" "$DIR/server"
dotnet build "$ROOT/src" -o "$DIR/build/updater"
dotnet build "$ROOT/stubs/Amouzesh" -o "$DIR/build/old"
dotnet build "$ROOT/stubs/Amouzesh" -p:Version=1.2.0.0 -o "$DIR/build/new"
cp "$DIR/build/updater/updater.exe" "$DIR/build/updater/updater.exe.config" "$DIR/build/old/Amouzesh.exe" "$DIR/install/"
sed -i "s|value=\"[^\"]*\"|value=\"http://127.0.0.1:$PORT/\"|" "$DIR/install/updater.exe.config"
cp "$DIR/build/new/Amouzesh.exe" "$DIR/server/Release.exe"
cp "$DIR/build/updater/updater.exe" "$DIR/server/updater.exe"
hash() { sha1sum "$1" | cut -d' ' -f1 | tr a-f A-F; }
printf '%s\n' 1.2.0.0 "$(hash "$DIR/server/Release.exe")" 1.0.0.0 "$(hash "$DIR/server/updater.exe")" > "$DIR/server/AmUp"
cd "$DIR/server" && exec python3 -m http.server "$PORT" --bind 127.0.0.1

#!/usr/bin/env bash
# Lays out a demo game folder from the build output and the stand-ins in stubs/ (see README).
# Usage: stubs/make-demo.sh <game folder> [--modern]   (build first: dotnet build OfflineDaoc.slnx)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
game=$(mkdir -p "$1" && cd "$1" && pwd)
modern=false
[ "${2:-}" = --modern ] && modern=true
launcher=$top/src/Launcher/bin/Debug/net48
stand=$here/bin/Debug/net10.0
runtime=$game/runtime
mkdir -p "$runtime"

# --- the launcher, the server, the world and the client (issue 3)
mkdir -p "$runtime/data"
[ -f "$runtime/data/world-clean.sqlite3.db" ] || sqlite3 "$runtime/data/world-clean.sqlite3.db" < "$here/world.sql"

# --- world updates and realm events (issue 9)

# --- the update source (issue 7)

# --- the modern client profile, only with --modern (issue 8)
# A stand-in "player's client" outside the game folder, this game's client patch (client-patch.json:
# edits game.dll, ships data/classes.ini from client-patch/) and modern-client.json, whose hashes,
# paths and port agree with them and with serverconfig.xml. The connector is the client stand-in.
if $modern; then
    player=$game-player-client
    if [ ! -f "$player/game.dll" ]; then
        mkdir -p "$player/data"
        yes 'stand-in game library of the player client 1.127' | head -c 65536 > "$player/game.dll" || true
        echo 'stand-in client program; setup only checks it is there' > "$player/camelot.exe"
        yes 'stand-in zone data' | head -c 300000 > "$player/data/zones.mpk" || true
        printf '[Client]\nVersion=1.127\n' > "$player/data/client.ini"
    fi
    mkdir -p "$runtime/client-patch" "$runtime/modern-connector"
    printf '[Classes]\nMauler=1\nValewalker=1\n' > "$runtime/client-patch/classes.ini"
    patched=$(mktemp)
    cp "$player/game.dll" "$patched"
    printf OFFLINE | dd of="$patched" bs=1 seek=64 conv=notrunc status=none
    sum256() { sha256sum "$1" | cut -d' ' -f1; }
    cat > "$runtime/client-patch.json" <<JSON
{"ClientVersion": "1.127", "Files": [
  {"Path": "game.dll", "Sha256": "$(sum256 "$patched")", "Original": "$(sum256 "$player/game.dll")",
   "Edits": [{"Offset": 64, "Bytes": "$(printf OFFLINE | xxd -p)"}]},
  {"Path": "data/classes.ini", "Sha256": "$(sum256 "$runtime/client-patch/classes.ini")", "Shipped": "client-patch/classes.ini"}
]}
JSON
    cp "$stand/Stubs" "$runtime/modern-connector/connect.exe"
    cp "$stand/Stubs.dll" "$stand/Stubs.runtimeconfig.json" "$stand/Stubs.deps.json" "$runtime/modern-connector/"
    cat > "$runtime/modern-client.json" <<JSON
{"ClientDirectory": "modern-client", "ConnectorPath": "modern-connector/connect.exe",
 "GameSha256": "$(sum256 "$patched")", "ConnectorSha256": "$(sum256 "$runtime/modern-connector/connect.exe")", "Port": 10301}
JSON
    rm "$patched"
    sed -i 's|<Port>[0-9]*</Port>|<Port>10301</Port>|' "$runtime/server/config/serverconfig.xml"
fi

echo "Demo game folder laid out in $game"

#!/usr/bin/env bash
# Lays out a demo game folder from the build output and the stand-ins in stubs/ (see README).
# Usage: stubs/make-demo.sh <game folder> [--modern] [--new-client] [--changed]   (build first: dotnet build OfflineDaoc.slnx)
# Run again on a laid-out folder, it copies the newest build and leaves config, world and accounts alone.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
game=$(mkdir -p "$1" && cd "$1" && pwd)
shift
modern=false
new_client=false
changed=false
for option in "$@"; do
    case $option in
        --modern) modern=true ;;
        --new-client) new_client=true ;;
        --changed) changed=true ;;
        *) echo "Unknown option $option" >&2; exit 2 ;;
    esac
done
launcher=$top/src/Launcher/bin/Debug/net48
stand=$here/bin/Debug/net10.0
runtime=$game/runtime
mkdir -p "$runtime"

# --- the launcher, the server, the world and the client
# stand_in <folder> <name>: the native stand-in program copied in as <name>, with what it runs on.
stand_in() {
    mkdir -p "$1"
    cp "$stand/Stubs" "$1/$2"
    cp "$stand/Stubs.dll" "$stand/Stubs.runtimeconfig.json" "$stand/Stubs.deps.json" "$1/"
}
cp -r "$launcher"/. "$runtime/"
stand_in "$runtime/server" CoreServer.exe
mkdir -p "$runtime/server/config"
[ -f "$runtime/server/config/serverconfig.xml" ] || cat > "$runtime/server/config/serverconfig.xml" <<'XML'
<root>
  <Server>
    <IP>127.0.0.1</IP>
    <Port>10300</Port>
    <UdpPort>10400</UdpPort>
    <EnableUPnP>False</EnableUPnP>
    <DBType>SQLITE</DBType>
    <DBConnectionString>Data Source=../data/opendaoc.sqlite3.db</DBConnectionString>
  </Server>
</root>
XML
mkdir -p "$runtime/data"
[ -f "$runtime/data/world-clean.sqlite3.db" ] || sqlite3 "$runtime/data/world-clean.sqlite3.db" < "$here/world.sql"
stand_in "$runtime/client" connect.exe
[ -f "$runtime/client/game.dll" ] || echo "Placeholder for the game client's game.dll (see stubs/)." > "$runtime/client/game.dll"
if $new_client; then
    stand_in "$game/new-client/runtime" OfflineDAoC.exe
    mkdir -p "$game/new-client/godot"
    [ -f "$game/new-client/godot/project.godot" ] || echo "; Placeholder for the new client's Godot project (see stubs/)." > "$game/new-client/godot/project.godot"
fi

# --- world updates and realm events
# Two world update steps in the list's format 1 (WorldUpdates.Load), each with its SHA-256.
updates=$runtime/world-updates
mkdir -p "$updates"
cat > "$updates/1.0.1.sql" <<'SQL'
INSERT INTO Keep (Name, Realm, OriginalRealm, Level, ClaimedGuildName) VALUES ('Dun Bolg', 3, 3, 4, NULL);
SQL
cat > "$updates/1.0.2.sql" <<'SQL'
CREATE TABLE offline_release_notes (Version TEXT, Note TEXT);
INSERT INTO offline_release_notes VALUES ('1.0.2', 'The release notes now live in the world.');
SQL
sha() { sha256sum "$updates/$1" | cut -d' ' -f1; }
cat > "$updates/world-updates.json" <<JSON
{"Format": 1, "Steps": [
  {"Version": "1.0.1", "File": "1.0.1.sql", "Sha256": "$(sha 1.0.1.sql)"},
  {"Version": "1.0.2", "File": "1.0.2.sql", "Sha256": "$(sha 1.0.2.sql)"}
]}
JSON
# The realm-event record file (RealmEventRecordStore): Name, Realm, Outcome, StartedUtc, tab-separated.
mkdir -p "$runtime/server"
[ -f "$runtime/server/realm-events.txt" ] || printf '%s\t%s\t%s\t%s\n' \
    'Relic raid on Bledmeer' Albion Victory 2025-03-02T20:40:00Z \
    'Siege of Dun Crauchon' Midgard Repelled 2025-03-04T19:15:00Z \
    'Dragon hunt at Dartmoor' Albion Victory 2025-03-06T18:00:00Z \
    'Defence of Nottmoor' Midgard Running 2025-03-07T21:30:00Z > "$runtime/server/realm-events.txt"

# --- the update source
# runtime/update-source.txt names a local update folder (file: address), <game>/updates: a manifest
# and pack zips of small runtime files, made once; --changed publishes version 2 there.
source=$game/updates
if $changed || [ ! -f "$source/manifest.json" ]; then
    version=1 payload=$(mktemp -d) packs=()
    $changed && version=2
    declare -A size zipsize
    rm -rf "$source" && mkdir -p "$source" "$payload/runtime/docs" "$payload/runtime/settings" "$payload/runtime/music"
    echo "Welcome to the demo realm, version $version." > "$payload/runtime/docs/welcome.txt"
    [ $version = 1 ] && echo "Albion, Midgard, Hibernia" > "$payload/runtime/docs/realms.txt"
    printf '[player]\nname=Demo%s\n' $version > "$payload/runtime/settings/player.ini"
    echo "Theme of the demo realm" > "$payload/runtime/music/theme.txt"
    echo "Battle music" > "$payload/runtime/music/battle.txt"
    pack() { # id component folder: one zip of the folder's files, entries relative to the game root
        local id=$1 component=$2 files bytes content zip=$source/$1.zip
        files=$(cd "$payload" && find "runtime/$3" -type f | sort)
        (cd "$payload" && zip -qX "$zip" $files)
        bytes=$(cd "$payload" && cat $files | wc -c)
        content=$(cd "$payload" && sha256sum $files | sha256sum | cut -c1-16)
        size[$component]=$(( ${size[$component]:-0} + bytes ))
        zipsize[$component]=$(( ${zipsize[$component]:-0} + $(stat -c %s "$zip") ))
        packs+=("{\"id\":\"$id\",\"component\":\"$component\",\"source\":\"demo\",\"file\":\"$id.zip\",\"size\":$bytes,\"count\":$(wc -w <<< "$files"),\"content\":\"$content\",\"starter\":false,\"zipSize\":$(stat -c %s "$zip"),\"zipSha256\":\"$(sha256sum "$zip" | cut -c1-64)\"}")
    }
    pack docs base docs; pack settings base settings; pack music music music
    rm -rf "$payload"
    notes=("First demo release." "New welcome text; the realm list is gone.")
    cat > "$source/manifest.json" <<EOF
{
  "format": 1, "version": "$version", "published": "$(date +%F)",
  "notes": "${notes[$version-1]}",
  "sources": { "demo": "file://$source" },
  "components": {
    "base": { "title": "Base files", "required": true, "description": "Texts and the player's settings.",
              "size": ${size[base]}, "zipSize": ${zipsize[base]} },
    "music": { "title": "Music", "required": false, "description": "Optional music.",
               "size": ${size[music]}, "zipSize": ${zipsize[music]} }
  },
  "keep": ["runtime/settings/*.ini"],
  "packs": [
    $(IFS=,; echo "${packs[*]}")
  ]
}
EOF
fi
echo "file://$source/manifest.json" > "$runtime/update-source.txt"

# --- the modern client profile, only with --modern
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
    mkdir -p "$runtime/client-patch"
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
    stand_in "$runtime/modern-connector" connect.exe
    cat > "$runtime/modern-client.json" <<JSON
{"ClientDirectory": "modern-client", "ConnectorPath": "modern-connector/connect.exe",
 "GameSha256": "$(sum256 "$patched")", "ConnectorSha256": "$(sum256 "$runtime/modern-connector/connect.exe")", "Port": 10301}
JSON
    rm "$patched"
    sed -i 's|<Port>[0-9]*</Port>|<Port>10301</Port>|' "$runtime/server/config/serverconfig.xml"
fi

echo "Demo game folder laid out in $game"

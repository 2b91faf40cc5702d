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
# runtime/update-source.txt names a local update folder (file: address), <game>/updates: a manifest
# and pack zips of small runtime files. Run again with --changed to publish version 2 there.
updates=$game/updates version=1 payload=$(mktemp -d) packs=()
[[ " ${*:2} " == *" --changed "* ]] && version=2
declare -A size zipsize
rm -rf "$updates" && mkdir -p "$updates" "$payload/runtime/docs" "$payload/runtime/settings" "$payload/runtime/music"
echo "Welcome to the demo realm, version $version." > "$payload/runtime/docs/welcome.txt"
[ $version = 1 ] && echo "Albion, Midgard, Hibernia" > "$payload/runtime/docs/realms.txt"
printf '[player]\nname=Demo%s\n' $version > "$payload/runtime/settings/player.ini"
echo "Theme of the demo realm" > "$payload/runtime/music/theme.txt"
echo "Battle music" > "$payload/runtime/music/battle.txt"
pack() { # id component folder: one zip of the folder's files, entries relative to the game root
    local id=$1 component=$2 files bytes content zip=$updates/$1.zip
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
cat > "$updates/manifest.json" <<EOF
{
  "format": 1, "version": "$version", "published": "$(date +%F)",
  "notes": "${notes[$version-1]}",
  "sources": { "demo": "file://$updates" },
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
echo "file://$updates/manifest.json" > "$runtime/update-source.txt"

# --- the modern client profile, only with --modern (issue 8)

echo "Demo game folder laid out in $game"

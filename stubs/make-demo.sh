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

echo "Demo game folder laid out in $game"

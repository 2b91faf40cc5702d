#!/usr/bin/env bash
# Builds, lays out the demo game folder when it is missing, puts the stand-ins on PATH and starts
# the launcher there, passing its arguments through. DAOC_DEMO names another game folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
game=${DAOC_DEMO:-$top/demo}
dotnet build "$top/OfflineDaoc.slnx" -v q -nologo >/dev/null
[ -d "$game/runtime" ] || "$here/make-demo.sh" "$game"
export PATH="$here/path:$PATH"

# --- the router stand-in (issue 6)

run=(mono "$game/runtime/Launcher.exe" "$@")
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a "${run[@]}"); fi
exec "${run[@]}"

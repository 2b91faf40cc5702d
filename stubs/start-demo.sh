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

# --- the router stand-in: a UPnP router on a loopback port with a documentation
# address as its internet address; stopped when the launcher exits. netsh keeps its rules in the game folder.
mkdir -p "$game/router"
cp "$here/bin/Debug/net10.0/"Stubs.{dll,deps.json,runtimeconfig.json} "$game/router/"
cp "$here/bin/Debug/net10.0/Stubs" "$game/router/router"
"$game/router/router" 203.0.113.7 127.0.0.1:0 >"$game/router/router.log" &
router=$!
trap 'kill $router' EXIT
until grep -q '^SSDP ' "$game/router/router.log"; do kill -0 $router; sleep 0.1; done
export DAOC_SANDBOX_SSDP=$(sed -n 's/^SSDP //p' "$game/router/router.log")
export DAOC_SANDBOX_NETSH_RULES=${DAOC_SANDBOX_NETSH_RULES:-$game/netsh-rules.txt}

run=(mono "$game/runtime/Launcher.exe" "$@")
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a "${run[@]}"); fi
"${run[@]}"

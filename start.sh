#!/usr/bin/env bash
# Starts the launcher as a player would, against the stand-in patch server (stubs/patch-server) and with
# the stand-in game client (stubs/game) at Conquer.exe. The game folder (default ./game) keeps its
# version.dat and settings between starts. OFFER=<folder> OFFER_VERSION=<x.y.z> offers a newer launcher.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
game=$(mkdir -p "${1:-$here/game}" && cd "${1:-$here/game}" && pwd)
port=${PATCH_SERVER_PORT:-8443}
for project in ZaltaRia LegacyUpdate stubs/game; do dotnet build "$here/$project" -nologo -v q >/dev/null; done
[ -f "$game/LegacyConquerLauncher.exe" ] || cp -r "$here/out/." "$game/"
cp "$here/stubs/game/bin/Debug/net48/Conquer.exe" "$game/"
[ -f "$game/version.dat" ] || echo 1 > "$game/version.dat"
cat > "$game/patcher-config.json" <<JSON
{
  "latestUrl": "https://localhost:$port/latest.txt",
  "selfUpdateManifestUrl": "https://localhost:$port/launcher-selfupdate.json"
}
JSON
www=$(mktemp -d)
cp -r "$here/stubs/patch-server/sample/." "$www/"
python3 "$here/stubs/patch-server/serve.py" --root "$www" --port "$port" --client "$game/Conquer.exe" \
  ${OFFER:+--offer "$OFFER" --offer-version "$OFFER_VERSION"} &
server=$!
trap 'kill $server' EXIT
until python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 1)" 2>/dev/null; do sleep 0.2; done
cd "$game"
mono "$game/LegacyConquerLauncher.exe"
# A self-update restarts the launcher through LegacyUpdate.exe: the server stays up until both are gone.
while pgrep -f "$game/Legacy" >/dev/null; do sleep 1; done

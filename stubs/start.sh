#!/usr/bin/env bash
# Starts the launcher under Xvfb with its stand-ins: the release server (stubs/release_server) over a
# releases folder, the builder AppImage of each game release packed from stubs/builder.
#
#   bash stubs/start.sh [launcher arguments]
#
# RELEASES  the releases folder (default /tmp/timelink-releases; made with the tags in TAGS when missing)
# TAGS      game releases to make (default: v0.1.0 v0.2.0-rc.1 nightly-17-0123abcd)
# STATE     the server's state folder: certificate, key, requests.log (default /tmp/timelink-server)
# NO_XVFB   set to run on the current display
# Any TIMELINK_LAUNCHER_HOME, XDG_DATA_HOME, HOME… set by the caller reach the launcher as they are.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
RELEASES="${RELEASES:-/tmp/timelink-releases}"
STATE="${STATE:-/tmp/timelink-server}"
if [ ! -d "$RELEASES" ]; then
  for tag in ${TAGS:-v0.1.0 v0.2.0-rc.1 nightly-17-0123abcd}; do
    bash "$here/builder/pack.sh" "$tag" "$RELEASES/$tag" >/dev/null
  done
fi
mkdir -p "$STATE"
python3 "$here/release_server/release_server.py" "$RELEASES" --state "$STATE" > "$STATE/server.out" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do grep -q '^export SSL_CERT_FILE' "$STATE/server.out" 2>/dev/null && break; sleep 0.1; done
eval "$(grep '^export ' "$STATE/server.out")"
dotnet build -v q "$here/../TimeLinkLauncher" >/dev/null
app="$here/../TimeLinkLauncher/bin/Debug/net10.0/TimeLinkLauncher"
if [ -n "${NO_XVFB:-}" ]; then "$app" "$@"; else xvfb-run -a -s "-screen 0 1280x800x24" "$app" "$@"; fi

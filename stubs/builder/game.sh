#!/bin/sh
# Stands in for the game a release's builder makes (bin/timeLink of a built folder; make_game.py copies this
# file there). It starts, writes its log to logs/timeLink_log.txt, stays a few seconds (TIMELINK_STUB_GAME_SECONDS,
# 5 by default) so the launcher can see it running, and exits. A shell script, so its process is named timeLink.
here=$(cd "$(dirname "$0")/.." && pwd)
user=""
while [ $# -gt 0 ]; do
  case "$1" in --user) user="$2"; shift 2 ;; *) shift ;; esac
done
mkdir -p "$here/logs"
log="$here/logs/timeLink_log.txt"
{
  echo "timeLink $(sed -n 's/^version=//p' "$here/timeLink_version.txt") started $(date -u +%Y-%m-%dT%H:%M:%SZ)"
  echo "language: $(head -n 1 "$here/language.txt" 2>/dev/null)"
  echo "user folder: ${user:-the game folder}"
} > "$log"
[ -n "$user" ] && mkdir -p "$user/save"
sleep "${TIMELINK_STUB_GAME_SECONDS:-5}"
echo "timeLink closed $(date -u +%Y-%m-%dT%H:%M:%SZ)" >> "$log"

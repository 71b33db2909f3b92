#!/usr/bin/env bash
# Stands in for the release's Linux builder, timeLink-<tag>-x86_64.AppImage: make_game.py and the game stand-in
# it writes, packed into a self-extracting shell script that answers --appimage-extract with squashfs-root/ in
# the layout Toolchain reads (usr/python/bin/python3 reaching this machine's python3,
# usr/share/timeLink/nx2/make_game.py, usr/share/timeLink/include/ffx_api/, usr/lib/timeLink/).
# Usage: pack.sh <tag> [folder]   writes <folder>/timeLink-<tag>-x86_64.AppImage and prints its path.
set -euo pipefail
tag=$1
out=${2:-.}
here=$(cd "$(dirname "$0")" && pwd)
stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT
nx2="$stage/usr/share/timeLink/nx2"
mkdir -p "$stage/usr/python/bin" "$nx2" "$stage/usr/share/timeLink/include/ffx_api" "$stage/usr/lib/timeLink"
printf '#!/bin/sh\nexec python3 "$@"\n' > "$stage/usr/python/bin/python3"
chmod 755 "$stage/usr/python/bin/python3"
cp "$here/make_game.py" "$here/game.sh" "$nx2/"
echo "$tag" > "$nx2/version.txt"
mkdir -p "$out"
file="$out/timeLink-$tag-x86_64.AppImage"
{
  cat <<'HEAD'
#!/bin/sh
# The stand-in builder AppImage (stubs/builder/pack.sh). It answers --appimage-extract only.
if [ "$1" != "--appimage-extract" ]; then echo "This stand-in AppImage answers --appimage-extract only." >&2; exit 1; fi
line=$(awk '/^__PAYLOAD__$/ { print NR + 1; exit }' "$0")
mkdir -p squashfs-root && tail -n +"$line" "$0" | tar -xz -C squashfs-root
exit $?
__PAYLOAD__
HEAD
  tar -cz -C "$stage" usr
} > "$file"
chmod 755 "$file"
echo "$file"

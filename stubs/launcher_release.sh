#!/usr/bin/env bash
# Stands in for a launcher release's Linux file, timeLinkLauncher-<tag>-x86_64.AppImage: this launcher published
# as one self-contained file with TimeLinkTag=<tag> (its --self-check prints "TimeLinkLauncher <tag>").
# Usage: launcher_release.sh <tag> [releases folder]   writes <folder>/<tag>/timeLinkLauncher-<tag>-x86_64.AppImage
# and prints its path.
set -euo pipefail
tag=$1
out="${2:-/tmp/timelink-releases}/$tag"
here=$(cd "$(dirname "$0")" && pwd)
stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT
dotnet publish "$here/../TimeLinkLauncher" -c Release -r linux-x64 --self-contained -p:PublishSingleFile=true \
  -p:IncludeNativeLibrariesForSelfExtract=true -p:TimeLinkTag="$tag" -o "$stage" >/dev/null
mkdir -p "$out"
cp "$stage/TimeLinkLauncher" "$out/timeLinkLauncher-$tag-x86_64.AppImage"
echo "$out/timeLinkLauncher-$tag-x86_64.AppImage"

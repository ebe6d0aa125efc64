#!/usr/bin/env bash
# Publisher stand-in: publishes the sample release, that is the example client examples/Velvizo with
# what it needs beside it and the built VelviZo.Setup.exe, as sequence N into DIR/rN (release.json,
# client.zip, feed/), signed with the key in DIR/keys (made on first use).
#   sample-release.sh DIR SEQUENCE
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
dir=$1 sequence=$2
publisher="mono $top/stubs/ReleasePublisher/bin/Debug/net48/ReleasePublisher.exe"
[ -f "$dir/keys/keys.json" ] || $publisher keys "$dir/keys" https://updates.vendor.example https://updates.example
rm -rf "$dir/app" && mkdir -p "$dir/app"
cp "$top"/examples/Velvizo/bin/Debug/net48/{*.dll,Velvizo.exe,Velvizo.exe.config} \
  "$top/VelviZo.Setup/bin/Debug/net48/VelviZo.Setup.exe" "$dir/app/"
$publisher release "$dir/keys" "$dir/app" "$dir/r$sequence" "$sequence" "1.0.$sequence"

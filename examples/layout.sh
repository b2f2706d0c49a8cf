#!/usr/bin/env bash
# Lays out, under the folder given, the release folders the stub server serves and the client folders the
# example launches from. Usage: examples/layout.sh <folder>
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd); native="$here/../stubs/native"; out=${1:?usage: layout.sh <folder>}
rm -rf "$out"; mkdir -p "$out"; out=$(cd "$out" && pwd)
put() { mkdir -p "$(dirname "$1")"; printf '%s\n' "$2" > "$1"; }
slot() { mkdir -p "$1"; cp "$native/auth_bridge.py" "$1/$2"; cp "$native/dj2.py" "$1/dj2.exe"; chmod +x "$1/$2" "$1/dj2.exe"; }
base() { put "$1/game/dpk/base.spk" "base package v2"; put "$1/game/dpk/ui.spk" "ui package"; put "$1/game/dpk/lang/zh_tw.spk" "zh_tw"; }

r="$out/release"; base "$r"; put "$r/game/dpk/patch.spk" "patch v2"
head -c $((5 * 1024 * 1024 + 123)) /dev/urandom > "$r/game/dpk/big.spk"
slot "$r/game/release_prinolor" Prinolor.AuthBridge.exe
for dir in release_prinolor_s01 release_prinolor_s02 release_prinolor_shared; do slot "$r/game/$dir" Community.AuthBridge.exe; done

m="$out/release-multi"; base "$m"; put "$m/game/dpk/auth002.spk" "auth002 package"
for id in 01 02; do slot "$m/game/release_prinolor_community_s$id" Prinolor.AuthBridge.exe; cp "$native/PLI.dll" "$m/game/release_prinolor_community_s$id/"; done

# A client that lacks one release file (over 4 MiB), holds a changed copy of another and an outdated patch file.
for client in client-scoped client-single; do
    cp -r "$r" "$out/$client"; rm "$out/$client/game/dpk/big.spk"
    put "$out/$client/game/dpk/base.spk" "base package v1"; put "$out/$client/game/dpk/patch.spk" "patch v1"
done
# A shared-directory client that still has the old per-slot folders.
cp -r "$r" "$out/client-shared"
for id in 01 02; do put "$out/client-shared/game/release_prinolor_community_s$id/settings.ini" "slot $id settings"; done
mkdir -p "$out/client-multi"; base "$out/client-multi"
cp "$here/LaunchExample/sample-data.json" "$out/data.json"
echo "laid out under $out"

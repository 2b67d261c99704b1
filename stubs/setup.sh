#!/usr/bin/env bash
# Stand-in for Setup, the HEX Tuner installer, which is not in this repository. It does Setup's
# part as the updater expects it: preflight-baseline, stage the payload at
# ROOT/versions/.setup-baseline/VERSION and the bootstrap at ROOT/.setup-bootstrap/VERSION, then
# install-baseline. Usage: stubs/setup.sh ROOT VERSION PUBLIC_KEY [PAYLOAD_DIR]
# (PAYLOAD_DIR defaults to the stand-in application in build/app).
set -euo pipefail
[ $# -ge 3 ] || { echo "usage: $0 ROOT VERSION PUBLIC_KEY [PAYLOAD_DIR]" >&2; exit 64; }
build=$(cd "$(dirname "$0")/../build" && pwd)
root=$1 version=$2 key=$3 payload=${4:-$build/app}
updater() { mono "$build/HexTuner.Updater.exe" "$@"; }

updater preflight-baseline --root "$root" --version "$version"
baseline="$root/versions/.setup-baseline/$version"
bootstrap="$root/.setup-bootstrap/$version"
mkdir -p "$baseline" "$bootstrap"
cp -R "$payload/." "$baseline/"
cp "$build/HexTuner.Bootstrap.exe" "$build/HexTuner.Updater.exe" "$build/HexTuner.UpdateExitLauncher.exe" "$bootstrap/"
cp "$key" "$bootstrap/hex-tuner-update-public-key.json"
updater install-baseline --root "$root" --version "$version"

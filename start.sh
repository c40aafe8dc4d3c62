#!/usr/bin/env bash
# Builds the program, lays it out as a portable folder and starts it through the launcher:
#   <root>/GaldaVio.Launcher    the launcher (with the user32.dll stand-in beside it off Windows)
#   <root>/app/                 the desktop, answering to app/GaldaVio.Desktop.exe
#   <root>/plugins/mesh/        the diary importer and its manifest
# The root is ./portable unless GALDAVIO_ROOT names another folder. Without a display the
# program runs under xvfb-run. The script returns when the desktop exits.
set -euo pipefail
cd "$(dirname "$0")"
root=$(realpath -m "${GALDAVIO_ROOT:-portable}")

if [[ -z "${DISPLAY:-}" && -z "${GALDAVIO_NO_XVFB:-}" ]]; then
    if ! command -v xvfb-run >/dev/null; then
        apt-get update -qq && apt-get install -y -qq xvfb
    fi
    exec xvfb-run -a -s "-screen 0 1400x900x24" env GALDAVIO_NO_XVFB=1 "$0" "$@"
fi

mkdir -p "$root/app" "$root/plugins/mesh"
dotnet publish GaldaVio.Desktop -c Release -o "$root/app" --nologo -v q -clp:ErrorsOnly
dotnet publish GaldaVio.Launcher -c Release -o "$root" --nologo -v q -clp:ErrorsOnly
dotnet publish GaldaVio.MeshImporter -c Release -o "$root/plugins/mesh" --nologo -v q -clp:ErrorsOnly
cp GaldaVio.MeshImporter/plugin.json "$root/plugins/mesh/plugin.json"
cp "$root/app/GaldaVio.Desktop" "$root/app/GaldaVio.Desktop.exe"

"$root/GaldaVio.Launcher"
# The launcher returns as soon as the desktop has started; wait for the desktop to exit.
while pgrep -f "$root/app/GaldaVio.Desktop.exe" >/dev/null; do sleep 1; done

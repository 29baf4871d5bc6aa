#!/usr/bin/env bash
# The README's start command: runs the launcher against the stand-ins of stubs/ (release and
# package server, docker, colima, limactl, open, security, xattr, service-appstore, PELDETEC-App)
# with a HOME of its own, under xvfb-run when there is no display.
# OA_STUB_ROOT (default .stubs-run) keeps the run's data; OA_STUB_PORT (default 8765) is the port
# of the release server stand-in.
set -euo pipefail
REPO=$(cd "$(dirname "$0")/.." && pwd)
ROOT=${OA_STUB_ROOT:-$REPO/.stubs-run}
PORT=${OA_STUB_PORT:-8765}
dotnet build "$REPO/src/OA_Launcher" -c Debug -o "$ROOT/launcher" -v quiet -nologo -clp:ErrorsOnly
bash "$REPO/stubs/prepare.sh" "$ROOT" "$PORT"
trap 'bash "$REPO/stubs/stop.sh" "$ROOT"' EXIT
export HOME=$ROOT/home OA_STUB_STATE=$ROOT/state OA_PACKAGE_HOST_URL=http://127.0.0.1:$PORT
# The Mac's /usr/local/bin is the stand-ins' folder; this machine's own /usr/local/bin stays out.
export PATH=$ROOT/usr/local/bin:/usr/bin:/bin
launcher=(dotnet "$ROOT/launcher/PELDETEC-Launcher.dll")
if [ -n "${DISPLAY:-}" ]; then "${launcher[@]}"; else xvfb-run -a -s "-screen 0 1280x800x24" "${launcher[@]}"; fi

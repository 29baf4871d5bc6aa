#!/usr/bin/env bash
# Stops what prepare.sh and a run started against the stand-ins under ROOT: the containers (by
# stopping the colima stand-in), PELDETEC-App stand-ins and the release server.
# Usage: stop.sh ROOT
ROOT=$(cd "$1" && pwd)
OA_STUB_STATE=$ROOT/state "$(dirname "$0")/bin/colima" stop --force > /dev/null 2>&1
pkill -f "$ROOT/" 2> /dev/null
[ -f "$ROOT/server.pid" ] && kill "$(cat "$ROOT/server.pid")" 2> /dev/null
exit 0

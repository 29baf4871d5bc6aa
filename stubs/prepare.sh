#!/usr/bin/env bash
# Makes the stand-ins' data and starts the release/package server stand-in (not the real hosts).
# Usage: prepare.sh ROOT PORT
#   ROOT/releases   release folders: Launcher, Unity (PELDETEC-App), Database, Appstore per environment
#   ROOT/packages   the package host's docker.tar.gz, colima, lima.tar.gz
#   ROOT/usr/local/bin  the macOS tools this Mac has (open, security, xattr); docker, colima and
#                   limactl are installed by the launcher from the package host
#   ROOT/home       HOME for the launcher, with configs pointing at http://127.0.0.1:PORT
#   ROOT/state      the tool stand-ins' state
set -euo pipefail
ROOT=$(mkdir -p "$1" && cd "$1" && pwd)
PORT=$2
STUBS=$(cd "$(dirname "$0")" && pwd)
VERSIONS="v1.0.0 v1.1.0"

release() { # release REPO TAG NOTES: makes an empty release folder and its notes
  local dir="$ROOT/releases/Apps/$1/$2"
  rm -rf "$dir" && mkdir -p "$dir" && printf '%s\n' "$3" > "$dir/notes.md" && echo "$dir"
}

if [ ! -d "$ROOT/releases" ]; then
  work=$(mktemp -d)
  for env in QA UAT PROD; do
    for tag in $VERSIONS; do
      dir=$(release "Launcher-$env" "$tag" "PELDETEC-Launcher $tag for $env")
      head -c 1048576 /dev/zero > "$dir/oa-launcher-$tag.dmg"

      dir=$(release "Unity-$env" "$tag" "## PELDETEC-App $tag ($env)
- Release $tag of the app for $env")
      app="$work/app-$env-$tag/PELDETEC-App.app/Contents"
      mkdir -p "$app/MacOS"
      cp "$STUBS/peldetec_app.py" "$app/MacOS/PELDETEC-App"
      cat > "$app/Info.plist" <<PLIST
<?xml version="1.0" encoding="UTF-8"?>
<plist version="1.0"><dict>
  <key>CFBundleExecutable</key><string>PELDETEC-App</string>
  <key>CFBundleShortVersionString</key><string>${tag#v}</string>
</dict></plist>
PLIST
      tar -czf "$dir/PELDETEC-App-$tag.tar.gz" -C "$work/app-$env-$tag" PELDETEC-App.app

      dir=$(release "Database-$env" "$tag" "Database $tag for $env")
      sqlite3 "$dir/appstore-$tag.db" "CREATE TABLE database_version(version TEXT);
        INSERT INTO database_version VALUES('$tag');
        CREATE TABLE apps(id INTEGER PRIMARY KEY, name TEXT, payload BLOB);
        WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 40)
        INSERT INTO apps(name, payload) SELECT 'app ' || i, randomblob(512) FROM n;"

      dir=$(release "Appstore-$env" "$tag" "service-appstore $tag for $env")
      image="$work/image-$env-$tag"
      mkdir -p "$image"
      cp "$STUBS/appstore_service.py" "$image/service.py"
      echo "[{\"Config\": \"config.json\", \"RepoTags\": [\"service-appstore:$tag\"], \"Layers\": []}]" > "$image/manifest.json"
      echo "{\"config\": {\"Entrypoint\": [\"python3\", \"service.py\"], \"Labels\": {\"version\": \"$tag\"}}}" > "$image/config.json"
      tar -cf "$dir/service-appstore-$tag.tar" -C "$image" manifest.json config.json service.py
    done
  done

  packages="$ROOT/packages/setup/v1.0.0"
  mkdir -p "$packages" "$work/docker" "$work/lima/bin" "$work/lima/share/man/man1" "$work/lima/share/lima"
  for tool in docker dockerd docker-compose; do cp "$STUBS/macos_tools.py" "$work/docker/$tool"; done
  tar -czf "$packages/docker.tar.gz" -C "$work/docker" .
  cp "$STUBS/macos_tools.py" "$packages/colima"
  cp "$STUBS/macos_tools.py" "$work/lima/bin/limactl"
  cp "$STUBS/macos_tools.py" "$work/lima/bin/lima"
  echo ".TH LIMACTL 1" > "$work/lima/share/man/man1/limactl.1"
  echo "guest agent" > "$work/lima/share/lima/lima-guestagent"
  tar -czf "$packages/lima.tar.gz" -C "$work/lima" bin share
  rm -rf "$work"
fi

mkdir -p "$ROOT/usr/local/bin" "$ROOT/state" "$ROOT/home/appstore/AppStorage"
for tool in open security xattr; do ln -sf "$STUBS/bin/$tool" "$ROOT/usr/local/bin/$tool"; done

url="http://127.0.0.1:$PORT/api/v1/repos/Apps"
config="$ROOT/home/appstore/AppStorage/config.json"
[ -f "$config" ] || cat > "$config" <<JSON
{
  "environment": "QA",
  "release_url": "$url/Unity-{env}/releases",
  "database_release_url": "$url/Database-{env}/releases/latest",
  "appstore_release_url": "$url/Appstore-{env}/releases/latest",
  "launcher_release_url": "$url/Launcher-{env}/releases/latest",
  "app_versions": { "QA": "v1.1.0", "UAT": "v1.1.0", "PROD": "v1.1.0" },
  "appstore_version": "v1.0.0",
  "launcher_version": "v1.0.0"
}
JSON
launcher_config="$ROOT/home/appstore/AppStorage/launcher_update_config.json"
[ -f "$launcher_config" ] || cat > "$launcher_config" <<JSON
{ "environment": "QA", "launcher_release_url": "$url/Launcher-{env}/releases/latest", "launcher_version": "v1.0.0" }
JSON

if ! { [ -f "$ROOT/server.pid" ] && kill -0 "$(cat "$ROOT/server.pid")" 2>/dev/null; }; then
  nohup python3 "$STUBS/release_server.py" "$ROOT" "$PORT" >> "$ROOT/server.log" 2>&1 &
  echo $! > "$ROOT/server.pid"
fi
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && exit 0
  sleep 0.1
done
echo "release server stand-in did not start, see $ROOT/server.log" >&2
exit 1

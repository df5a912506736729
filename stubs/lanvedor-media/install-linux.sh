#!/bin/sh
# Stand-in for the LANVEDOR Media package's Linux installer. Usage: install-linux.sh PORT [MEDIA FOLDER]
# Runs as root from /opt/lanvedor-media: starts server/server.js as a systemd service where systemd runs,
# else in the background (one per port), and waits until /api/status answers.
set -e
PORT=${1:-8420}
MEDIEN=${2:-/srv/medien}
HIER=$(cd "$(dirname "$0")" && pwd)
DATEN=/var/lib/lanvedor-media

echo "== Node.js"
NODE=$(command -v node || command -v nodejs) || { echo "Node.js is missing"; exit 1; }
"$NODE" --version

echo "== Folders"
mkdir -p "$DATEN" "$MEDIEN"
printf 'LANVEDOR_MEDIA_PORT=%s\nLANVEDOR_MEDIA_DATEN=%s\nLANVEDOR_MEDIA_MEDIEN=%s\n' "$PORT" "$DATEN" "$MEDIEN" > "$DATEN/umgebung-$PORT"

echo "== Starting the server on port $PORT"
if [ -d /run/systemd/system ]; then
  cat > /etc/systemd/system/lanvedor-media.service <<EOT
[Unit]
Description=LANVEDOR Media
After=network.target
[Service]
EnvironmentFile=$DATEN/umgebung-$PORT
ExecStart=$NODE $HIER/server/server.js
Restart=always
[Install]
WantedBy=multi-user.target
EOT
  systemctl daemon-reload
  systemctl enable lanvedor-media
  systemctl restart lanvedor-media
else
  [ -f "$DATEN/server-$PORT.pid" ] && kill "$(cat "$DATEN/server-$PORT.pid")" 2>/dev/null && sleep 1
  set -a; . "$DATEN/umgebung-$PORT"; set +a
  setsid nohup "$NODE" "$HIER/server/server.js" </dev/null >>"$DATEN/server-$PORT.log" 2>&1 &
  echo $! > "$DATEN/server-$PORT.pid"
fi

for i in $(seq 30); do
  if "$NODE" -e "require('http').get('http://127.0.0.1:$PORT/api/status',r=>process.exit(r.statusCode==200?0:1)).on('error',()=>process.exit(1))"; then
    echo "== LANVEDOR Media is running on port $PORT"
    exit 0
  fi
  sleep 1
done
echo "LANVEDOR Media did not answer on port $PORT"
exit 1

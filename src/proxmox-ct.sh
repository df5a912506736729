#!/bin/bash
# Legt den LANVEDOR-Media-Container auf diesem Proxmox-Host an (mit AKTUALISIEREN=1: erneuert nur das Paket
# im bestehenden Container). Läuft im Upload-Ordner neben werte, ordner.txt, nas.zugang und paket.tgz.
# Gibt zu jedem Schritt eine Zeile "== …" aus, am Ende eine Zeile __IP__<Adresse>; bricht beim ersten Fehler ab.
set -eo pipefail
cd "$(dirname "$0")"
. ./werte

if [ "$AKTUALISIEREN" = 1 ]; then
  echo "== Container $CTID aktualisieren"
  pct status "$CTID" | grep -q running || pct start "$CTID"
else
  echo "== Debian-Vorlage"
  pveam update >/dev/null || true
  VORLAGE=$(pveam available --section system | awk '$2 ~ /^debian-12-standard/ {print $2}' | sort -V | tail -1)
  [ -n "$VORLAGE" ] || { echo "Keine Debian-Vorlage gefunden"; exit 1; }
  pveam list "$VORLAGEN_SPEICHER" | grep -q "$VORLAGE" || pveam download "$VORLAGEN_SPEICHER" "$VORLAGE"

  echo "== Container $CTID anlegen"
  if [ "$IP_ART" = fest ]; then NETZ="ip=$IP${GATEWAY:+,gw=$GATEWAY}"; else NETZ="ip=dhcp"; fi
  pct create "$CTID" "$VORLAGEN_SPEICHER:vztmpl/$VORLAGE" --hostname "$NAME" --cores "$KERNE" --memory "$RAM" \
    --rootfs "$SPEICHER:$PLATTE" --net0 "name=eth0,bridge=$BRUECKE,$NETZ" --unprivileged 1 --features nesting=1 \
    --onboot 1 ${CT_PASSWORT:+--password "$CT_PASSWORT"}

  echo "== Ordner einbinden"
  i=0
  while IFS= read -r ORDNER; do
    [ -n "$ORDNER" ] || continue
    pct set "$CTID" -mp$i "$ORDNER,mp=/media/$(basename "$ORDNER")"
    i=$((i + 1))
  done < ordner.txt

  if [ -n "$NAS_ADRESSE" ]; then
    echo "== NAS einbinden"
    NAS_ZIEL=/mnt/lanvedor-nas-$CTID
    mkdir -p "$NAS_ZIEL"
    install -m 600 nas.zugang "/root/.lanvedor-nas-$CTID"
    grep -q " $NAS_ZIEL " /etc/fstab || echo "$NAS_ADRESSE $NAS_ZIEL cifs credentials=/root/.lanvedor-nas-$CTID,uid=100000,gid=100000,_netdev 0 0" >> /etc/fstab
    mountpoint -q "$NAS_ZIEL" || mount "$NAS_ZIEL"
    pct set "$CTID" -mp$i "$NAS_ZIEL,mp=/media/nas"
  fi

  echo "== Container starten"
  pct start "$CTID"
  for _ in $(seq 30); do pct exec "$CTID" -- true 2>/dev/null && break; sleep 1; done
fi

echo "== LANVEDOR Media einrichten"
pct push "$CTID" paket.tgz /tmp/lanvedor-media-paket.tgz
pct exec "$CTID" -- sh -c "mkdir -p /opt/lanvedor-media && tar -xzf /tmp/lanvedor-media-paket.tgz -C /opt/lanvedor-media && rm /tmp/lanvedor-media-paket.tgz"
pct exec "$CTID" -- bash /opt/lanvedor-media/install-linux.sh "$PORT" /media

# die feste Adresse, sonst die, die der Container bekommen hat
ADRESSE=$(pct config "$CTID" | sed -nE 's/^net0:.*ip=([0-9.]+)\/.*/\1/p')
for _ in $(seq 30); do
  [ -n "$ADRESSE" ] && break
  ADRESSE=$(pct exec "$CTID" -- hostname -I | awk '{print $1}')
  sleep 1
done
echo "__IP__$ADRESSE"

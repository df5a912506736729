#!/bin/sh
# Starts two loopback SSH hosts (Debian's openssh-server) that stand in for the machines the setup reaches
# over SSH, with host and client keys of their own in DIR; the machine's own SSH setup stays untouched.
#   127.0.0.1:2222  a plain Linux host
#   127.0.0.1:2223  a Proxmox VE host: stubs/proxmox on its PATH
# root signs in with the key DIR/schluessel; the user "lanvedor" (password "lanvedor-test", sudo with it)
# with the password. Usage: ssh-hosts.sh start|stop [DIR]   (DIR defaults to /tmp/belravik-ssh)
set -e
DIR=${2:-/tmp/belravik-ssh}
STUBS=$(cd "$(dirname "$0")" && pwd)

stop() { for h in linux proxmox; do [ -f "$DIR/$h.pid" ] && { kill "$(cat "$DIR/$h.pid")" 2>/dev/null || true; }; rm -f "$DIR/$h.pid"; done; true; }

case "$1" in
  stop) stop ;;
  start)
    stop
    mkdir -p "$DIR" /run/sshd
    [ -f "$DIR/host" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host"
    [ -f "$DIR/schluessel" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/schluessel"
    cp "$DIR/schluessel.pub" "$DIR/authorized_keys"
    id lanvedor >/dev/null 2>&1 || useradd -m -s /bin/bash lanvedor
    echo 'lanvedor:lanvedor-test' | chpasswd
    echo 'lanvedor ALL=(ALL) ALL' > /etc/sudoers.d/lanvedor
    ip link show vmbr0 >/dev/null 2>&1 || ip link add vmbr0 type bridge
    for h in linux:2222 proxmox:2223; do
      name=${h%%:*}
      cat > "$DIR/$name.conf" <<EOT
ListenAddress 127.0.0.1
Port ${h#*:}
HostKey $DIR/host
PidFile $DIR/$name.pid
AuthorizedKeysFile $DIR/authorized_keys
PermitRootLogin prohibit-password
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
Subsystem sftp /usr/lib/openssh/sftp-server
EOT
      [ "$name" = proxmox ] && echo "SetEnv PATH=$STUBS/proxmox:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin" >> "$DIR/$name.conf"
      /usr/sbin/sshd -f "$DIR/$name.conf"
    done
    # sshd writes its pid file once it listens
    for i in $(seq 50); do [ -f "$DIR/linux.pid" ] && [ -f "$DIR/proxmox.pid" ] && break; sleep 0.1; done
    echo "SSH hosts: 127.0.0.1:2222 (Linux), 127.0.0.1:2223 (Proxmox); key $DIR/schluessel" ;;
  *) echo "usage: $0 start|stop [DIR]"; exit 2 ;;
esac

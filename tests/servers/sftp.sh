#!/usr/bin/env bash
# SFTP (OpenSSH sshd, password login) on 127.0.0.1 for the SFTP upload and Test Connection
# tests. Idempotent; data under /tmp. Needs root (makes a local user).
# Tests read DORRAREL_SFTP_HOST/PORT/USER/PASSWORD (defaults below).
set -euo pipefail
PORT="${DORRAREL_SFTP_PORT:-2222}"
USER_NAME="${DORRAREL_SFTP_USER:-dorrarel}"
PASSWORD="${DORRAREL_SFTP_PASSWORD:-dorrarel-test}"
DIR=/tmp/dorrarel-sftp

(exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && { echo "sftp already listening on 127.0.0.1:$PORT"; exit 0; }

id "$USER_NAME" >/dev/null 2>&1 || useradd -M -s /bin/bash "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
mkdir -p "$DIR/home" /run/sshd
chown "$USER_NAME" "$DIR/home"
[ -f "$DIR/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_key"

cat > "$DIR/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $PORT
HostKey $DIR/host_key
PidFile $DIR/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
AllowUsers $USER_NAME
ChrootDirectory none
ForceCommand internal-sftp -d $DIR/home
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -f "$DIR/sshd_config"
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && { echo "sftp listening on 127.0.0.1:$PORT"; exit 0; }; sleep 0.1; done
echo "sshd did not start" >&2; exit 1

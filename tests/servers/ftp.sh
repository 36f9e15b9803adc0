#!/usr/bin/env bash
# FTP + explicit FTPS (vsftpd, AUTH TLS optional) on 127.0.0.1 for the FTP/FTPS upload and
# Test Connection tests. Idempotent; data under /tmp. Needs root (makes a local user).
# Tests read DORRAREL_FTP_HOST/PORT/USER/PASSWORD (defaults below).
set -euo pipefail
PORT="${DORRAREL_FTP_PORT:-2121}"
USER_NAME="${DORRAREL_FTP_USER:-dorrarel}"
PASSWORD="${DORRAREL_FTP_PASSWORD:-dorrarel-test}"
DIR=/tmp/dorrarel-ftp

(exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && { echo "ftp already listening on 127.0.0.1:$PORT"; exit 0; }

id "$USER_NAME" >/dev/null 2>&1 || useradd -M -s /bin/bash "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
mkdir -p "$DIR/home" "$DIR/empty"
chown "$USER_NAME" "$DIR/home"
usermod -d "$DIR/home" "$USER_NAME" >/dev/null

if [ ! -f "$DIR/cert.pem" ]; then
  # A certificate this script trusted before, for a data folder since removed, would shadow the new one.
  for old in "$HOME"/.config/.mono/certs/Trust/*.cer; do
    [ -f "$old" ] && openssl x509 -inform DER -in "$old" -noout -subject 2>/dev/null | grep -q "CN *= *127.0.0.1" && rm -f "$old"
  done
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
    -addext subjectAltName=IP:127.0.0.1 -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
fi
# Mono checks the server certificate against its own store: trust this one for the current user.
cert-sync --quiet --user "$DIR/cert.pem" >/dev/null

cat > "$DIR/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$PORT
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
chroot_local_user=YES
allow_writeable_chroot=YES
local_root=$DIR/home
secure_chroot_dir=$DIR/empty
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40100
pasv_max_port=40200
seccomp_sandbox=NO
ssl_enable=YES
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
strict_ssl_read_eof=NO
rsa_cert_file=$DIR/cert.pem
rsa_private_key_file=$DIR/key.pem
xferlog_enable=YES
vsftpd_log_file=$DIR/vsftpd.log
CONF
/usr/sbin/vsftpd "$DIR/vsftpd.conf"
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && { echo "ftp listening on 127.0.0.1:$PORT"; exit 0; }; sleep 0.1; done
echo "vsftpd did not start" >&2; exit 1

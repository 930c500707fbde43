#!/usr/bin/env bash
# Local test servers on 127.0.0.1, as root: OpenSSH's sshd (SFTP, port 2222) and two vsftpd instances
# (plain FTP and explicit TLS on 2121, implicit TLS on 2990), each with a configuration, key and port of its own.
# The test user "selretra" (password "selretra-pass", or the key in $DIR/client_key with passphrase "key-pass")
# sees /srv/selretra as "/" and may write in /data.
#   bash tests/servers.sh start | stop
set -euo pipefail
DIR=/tmp/selretra-servers
ROOT=/srv/selretra

stop() {
  [ -f "$DIR/sshd.pid" ] && kill "$(cat "$DIR/sshd.pid")" 2>/dev/null || true
  pkill -f "vsftpd $DIR/" 2>/dev/null || true
}

start() {
  local missing=()
  [ -x /usr/sbin/sshd ] || missing+=(openssh-server)
  [ -x /usr/sbin/vsftpd ] || missing+=(vsftpd)
  command -v openssl >/dev/null || missing+=(openssl)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
  stop
  mkdir -p "$DIR" /run/sshd /var/run/vsftpd/empty "$ROOT/data"
  id selretra >/dev/null 2>&1 || useradd -d "$ROOT" -s /bin/bash selretra
  echo 'selretra:selretra-pass' | chpasswd
  chown root:root "$ROOT" && chmod 755 "$ROOT" && chown selretra: "$ROOT/data"

  [ -f "$DIR/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_key"
  [ -f "$DIR/client_key" ] || ssh-keygen -q -t ed25519 -N 'key-pass' -f "$DIR/client_key"
  cp "$DIR/client_key.pub" "$DIR/authorized_keys"
  chmod 644 "$DIR/client_key"
  cat > "$DIR/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $DIR/host_key
PidFile $DIR/sshd.pid
UsePAM yes
PasswordAuthentication yes
KbdInteractiveAuthentication yes
AuthorizedKeysFile $DIR/authorized_keys
StrictModes no
AllowUsers selretra
Subsystem sftp internal-sftp
ChrootDirectory $ROOT
ForceCommand internal-sftp
CONF
  /usr/sbin/sshd -f "$DIR/sshd_config"

  [ -f "$DIR/ftp.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SelreTra test server" \
    -keyout "$DIR/ftp.key" -out "$DIR/ftp.pem" 2>/dev/null
  for kind in plain implicit; do
    local port=2121 pasv=40000 implicit=NO
    [ "$kind" = implicit ] && port=2990 pasv=40101 implicit=YES
    cat > "$DIR/vsftpd-$kind.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$port
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chroot_local_user=YES
pasv_min_port=$pasv
pasv_max_port=$((pasv + 99))
pasv_address=127.0.0.1
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
seccomp_sandbox=NO
ssl_enable=YES
implicit_ssl=$implicit
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
rsa_cert_file=$DIR/ftp.pem
rsa_private_key_file=$DIR/ftp.key
vsftpd_log_file=$DIR/vsftpd-$kind.log
CONF
    /usr/sbin/vsftpd "$DIR/vsftpd-$kind.conf"
  done
  for port in 2222 2121 2990; do
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
  done
}

"$1"

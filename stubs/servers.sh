#!/bin/bash
# Starts the loopback servers the file mover runs and tests use (idempotent, as root):
#   FTP  vsftpd       127.0.0.1:2121 (passive 30000-30100)  user xstream / xstream, home /srv/xstream
#   SFTP openssh sshd 127.0.0.1:2222 (own config, keys, pid) same account
#   S3   moto_server  127.0.0.1:5000
#   HTTP stubs/http-receiver.py 127.0.0.1:8090, stores each POST body under /srv/xstream-http/<path>/
# Needs: apt-get install -y vsftpd openssh-server python3 (moto_server from pip: moto[server]).
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
RUN=/var/lib/xstream-servers
USER_NAME=xstream
HOME_DIR=/srv/xstream
mkdir -p "$RUN"

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() { for _ in $(seq 1 150); do up "$1" && return 0; sleep 0.2; done; echo "servers.sh: nothing listens on 127.0.0.1:$1 ($2)" >&2; return 1; }

# --- the account ---
if ! id "$USER_NAME" >/dev/null 2>&1; then
    useradd -d "$HOME_DIR" -M -s /bin/bash "$USER_NAME"
fi
echo "$USER_NAME:$USER_NAME" | chpasswd
mkdir -p "$HOME_DIR/in" "$HOME_DIR/out" "$HOME_DIR/local-in" "$HOME_DIR/local-out"
chown "$USER_NAME:$USER_NAME" "$HOME_DIR" "$HOME_DIR/in" "$HOME_DIR/out"
chmod 0755 "$HOME_DIR"
chmod 0777 "$HOME_DIR/in" "$HOME_DIR/out"

# --- vsftpd on 2121 ---
if ! up 2121; then
    mkdir -p /var/run/vsftpd/empty
    cat > "$RUN/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=2121
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chroot_local_user=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=30000
pasv_max_port=30100
ssl_enable=NO
pam_service_name=vsftpd
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
xferlog_enable=YES
vsftpd_log_file=$RUN/vsftpd.log
CONF
    /usr/sbin/vsftpd "$RUN/vsftpd.conf"
    wait_up 2121 vsftpd
fi

# --- sshd on 2222 (its own keys, config and pid; the system sshd is left alone) ---
if ! up 2222; then
    mkdir -p /run/sshd
    chmod 0755 /run/sshd
    [ -f "$RUN/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$RUN/ssh_host_ed25519_key"
    [ -f "$RUN/ssh_host_rsa_key" ] || ssh-keygen -q -t rsa -b 3072 -N '' -f "$RUN/ssh_host_rsa_key"
    cat > "$RUN/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $RUN/ssh_host_ed25519_key
HostKey $RUN/ssh_host_rsa_key
PidFile $RUN/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
PermitRootLogin no
UsePAM no
AllowUsers $USER_NAME
Subsystem sftp internal-sftp
LogLevel INFO
CONF
    /usr/sbin/sshd -f "$RUN/sshd_config" -E "$RUN/sshd.log"
    wait_up 2222 sshd
fi

# --- moto_server (S3) on 5000 ---
if ! up 5000; then
    MOTO="$(command -v moto_server || true)"
    [ -n "$MOTO" ] || MOTO=/root/.pyenv/shims/moto_server
    setsid nohup "$MOTO" -H 127.0.0.1 -p 5000 >"$RUN/moto.log" 2>&1 < /dev/null &
    echo $! > "$RUN/moto.pid"
    wait_up 5000 moto_server
fi

# --- HTTP receiver on 8090 ---
if ! up 8090; then
    mkdir -p /srv/xstream-http
    setsid nohup python3 "$HERE/http-receiver.py" 127.0.0.1 8090 /srv/xstream-http >"$RUN/http.log" 2>&1 < /dev/null &
    echo $! > "$RUN/http.pid"
    wait_up 8090 http-receiver
fi
echo "servers.sh: ftp 2121, sftp 2222, s3 5000, http 8090 up"

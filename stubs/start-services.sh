#!/usr/bin/env bash
# Installs when missing and starts what the host and the tests talk to, all on 127.0.0.1:
# PostgreSQL (role and database of the host), the mosquitto MQTT broker with a steady "ready" message, the file server
# that stands in for the outside HTTP servers (stubs/www), and a second sshd on 127.0.0.1:2222 that stands in for the
# on-board devices (user device, password device; every command goes to stubs/device/answer.sh, which answers from
# files and never runs it; SCP stays in /tmp/evnolia-device). Safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v mosquitto >/dev/null || [ -x /usr/sbin/mosquitto ] || need+=(mosquitto)
command -v mosquitto_pub >/dev/null || need+=(mosquitto-clients)
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# PostgreSQL
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='evnolia'\"" | grep -q 1 ||
    su postgres -c "psql -qc \"CREATE ROLE evnolia LOGIN PASSWORD 'evnolia'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='evnolia'\"" | grep -q 1 ||
    su postgres -c "psql -qc \"CREATE DATABASE evnolia OWNER evnolia\""

# MQTT broker
if ! (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null; then
    mosquitto_bin=$(command -v mosquitto || echo /usr/sbin/mosquitto)
    printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' > /tmp/evnolia-mosquitto.conf
    "$mosquitto_bin" -d -c /tmp/evnolia-mosquitto.conf
fi
# Stand-in for the fleet's steady traffic, which feeds the host's MQTT watchdog (it ends the host after 2 minutes
# without a message): a message on the topic "ready" every 30 s, which the host's listener counts and ignores
if ! { [ -f /tmp/evnolia-ready.pid ] && kill -0 "$(cat /tmp/evnolia-ready.pid)" 2>/dev/null; }; then
    for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null && break; sleep 1; done
    nohup bash -c 'while mosquitto_pub -h 127.0.0.1 -t ready/evnolia -m ready; do sleep 30; done' >/dev/null 2>&1 &
    echo $! > /tmp/evnolia-ready.pid
fi

# Stand-in for the outside HTTP servers: a file server over stubs/www (of this checkout: one serving another
# checkout's folder is replaced, as the tests write the files it serves)
if [ "$(cat /tmp/evnolia-www.dir 2>/dev/null)" != "$here/www" ]; then
    pkill -f "http.server 8089 --bind 127.0.0.1" || true
    for _ in $(seq 10); do (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null || break; sleep 0.5; done
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null; then
    nohup python3 -m http.server 8089 --bind 127.0.0.1 --directory "$here/www" >/tmp/evnolia-www.log 2>&1 &
    echo "$here/www" > /tmp/evnolia-www.dir
fi
# Stand-in for the on-board devices: sshd on 127.0.0.1:2222 with its own config, keys and pid file in /tmp
if ! id device >/dev/null 2>&1; then
    useradd --create-home --shell /bin/bash device
fi
echo 'device:device' | chpasswd
mkdir -p /tmp/evnolia-device /tmp/evnolia-sshd /run/sshd
chown device:device /tmp/evnolia-device
chmod 755 "$here/device/answer.sh"
[ -f /tmp/evnolia-sshd/ssh_host_ed25519_key ] || ssh-keygen -q -t ed25519 -N '' -f /tmp/evnolia-sshd/ssh_host_ed25519_key
[ -f /tmp/evnolia-sshd/ssh_host_rsa_key ] || ssh-keygen -q -t rsa -b 3072 -N '' -f /tmp/evnolia-sshd/ssh_host_rsa_key
cat > /tmp/evnolia-sshd/sshd_config <<CONFIG
ListenAddress 127.0.0.1:2222
HostKey /tmp/evnolia-sshd/ssh_host_ed25519_key
HostKey /tmp/evnolia-sshd/ssh_host_rsa_key
PidFile /tmp/evnolia-sshd/sshd.pid
AllowUsers device
PermitRootLogin no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
UsePAM yes
AllowTcpForwarding no
X11Forwarding no
PermitTunnel no
AllowAgentForwarding no
Subsystem sftp internal-sftp
ForceCommand $here/device/answer.sh
CONFIG
if ! (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then
    /usr/sbin/sshd -t -f /tmp/evnolia-sshd/sshd_config
    /usr/sbin/sshd -f /tmp/evnolia-sshd/sshd_config -E /tmp/evnolia-sshd/sshd.log
else
    # already running (maybe for another checkout): reread the config written above
    kill -HUP "$(cat /tmp/evnolia-sshd/sshd.pid)"
    sleep 1
fi

for port in 1883 8089 2222; do
    for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 1; done
done
echo "services up: PostgreSQL 127.0.0.1:5432, MQTT 127.0.0.1:1883, files 127.0.0.1:8089, device SSH 127.0.0.1:2222"

#!/usr/bin/env bash
# Installs when missing and starts what the host and the tests talk to, all on 127.0.0.1:
# PostgreSQL (role and database of the host), the mosquitto MQTT broker with a steady "ready" message, the file server
# that stands in for the outside HTTP servers (stubs/www), and, on the devices' own address 127.0.0.2, the SSH server
# stubs/device/server.py that stands in for the on-board devices (every command goes to stubs/device/answer.sh, which
# answers from files and never runs it; SCP and SFTP stay in /tmp/evnolia-device). Safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v mosquitto >/dev/null || [ -x /usr/sbin/mosquitto ] || need+=(mosquitto)
command -v mosquitto_pub >/dev/null || need+=(mosquitto-clients)
[ -x /usr/bin/scp ] || need+=(openssh-client)
/usr/bin/python3 -c 'import asyncssh' 2>/dev/null || need+=(python3-asyncssh)
command -v netcat >/dev/null || need+=(netcat-openbsd)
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
    # on the devices' address too: the broker of a display (the text commands it is sent)
    printf 'listener 1883 127.0.0.1\nlistener 1883 127.0.0.2\nallow_anonymous true\n' > /tmp/evnolia-mosquitto.conf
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
if [ "$(cat /tmp/evnolia-www.dir 2>/dev/null)" != "$here/www" ] && [ -f /tmp/evnolia-www.pid ]; then
    kill "$(cat /tmp/evnolia-www.pid)" 2>/dev/null || true
    for _ in $(seq 20); do kill -0 "$(cat /tmp/evnolia-www.pid)" 2>/dev/null || break; sleep 0.5; done
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null; then
    nohup python3 -m http.server 8089 --bind 127.0.0.1 --directory "$here/www" >/tmp/evnolia-www.log 2>&1 &
    echo $! > /tmp/evnolia-www.pid
    echo "$here/www" > /tmp/evnolia-www.dir
fi
# Stand-in for the on-board devices: server.py on their own address 127.0.0.2 with SSH (commands, SCP, SFTP) on port 22
# and on the settings' Network:SshPort 2222, TCP on the gateway port 5022, and the accounts the settings give the devices
# (device; root with OperatorInfoSettings:DefaultDevicePassword). A server of another checkout is replaced.
mkdir -p /tmp/evnolia-device/opt/mnp/swf
touch /tmp/evnolia-device/commands.log
chmod 755 "$here/device/answer.sh"
if [ "$(cat /tmp/evnolia-device.dir 2>/dev/null)" != "$here/device" ] && [ -f /tmp/evnolia-device.pid ]; then
    kill "$(cat /tmp/evnolia-device.pid)" 2>/dev/null || true
    for _ in $(seq 20); do kill -0 "$(cat /tmp/evnolia-device.pid)" 2>/dev/null || break; sleep 0.5; done
fi
if ! (exec 3<>/dev/tcp/127.0.0.2/22) 2>/dev/null; then
    nohup /usr/bin/python3 "$here/device/server.py" --address 127.0.0.2 --ssh-port 22 --ssh-port 2222 --tcp-port 5022 \
        --account device:device --account root:display --sandbox /tmp/evnolia-device \
        --host-key /tmp/evnolia-device-host-key >/tmp/evnolia-device.log 2>&1 &
    echo $! > /tmp/evnolia-device.pid
    echo "$here/device" > /tmp/evnolia-device.dir
fi

for address in 127.0.0.1/1883 127.0.0.1/8089 127.0.0.2/22 127.0.0.2/2222 127.0.0.2/5022; do
    for _ in $(seq 30); do (exec 3<>/dev/tcp/$address) 2>/dev/null && break; sleep 1; done
done
echo "services up: PostgreSQL 127.0.0.1:5432, MQTT 127.0.0.1:1883, files 127.0.0.1:8089, devices 127.0.0.2 (SSH 22 and 2222)"

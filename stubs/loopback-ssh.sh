#!/usr/bin/env bash
# Support script for nx deploy tries and tests (not a stand-in): runs Debian's sshd on
# 127.0.0.1:2222 as the "remote host", with generated keys in a state folder, and writes ssh/scp
# wrappers that use them, so the user's ~/.ssh is left alone. Run as root.
# Usage: stubs/loopback-ssh.sh start|stop|env [state-dir]   (default state-dir: /tmp/nx-loopback-ssh)
set -euo pipefail

stubs="$(cd "$(dirname "$0")" && pwd)"
state="${2:-/tmp/nx-loopback-ssh}"
port="${LOOPBACK_SSH_PORT:-2222}"

case "${1:-}" in
    start)
        mkdir -p "$state/keys" "$state/bin" "$state/remote-docker" "$state/remote-systemd" "$state/local-docker" "$state/local-systemd" /run/sshd
        [ -f "$state/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$state/host_key"
        [ -f "$state/client_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$state/client_key"
        cp "$state/client_key.pub" "$state/keys/root"
        chmod 600 "$state/keys/root"
        cat > "$state/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $port
HostKey $state/host_key
PidFile $state/sshd.pid
AuthorizedKeysFile $state/keys/%u
PermitRootLogin prohibit-password
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
Subsystem sftp internal-sftp
SetEnv PATH=$stubs:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin DOCKER_STANDIN_STATE=$state/remote-docker SYSTEMCTL_STANDIN_STATE=$state/remote-systemd
CONFIG
        if [ -f "$state/sshd.pid" ] && kill -0 "$(cat "$state/sshd.pid")" 2>/dev/null; then
            kill "$(cat "$state/sshd.pid")"; sleep 0.5
        fi
        /usr/sbin/sshd -f "$state/sshd_config" -E "$state/sshd.log"
        cat > "$state/ssh_config" <<CONFIG
Host *
    IdentityFile $state/client_key
    IdentitiesOnly yes
    StrictHostKeyChecking no
    UserKnownHostsFile /dev/null
    BatchMode yes
    LogLevel ERROR
CONFIG
        printf '#!/bin/sh\nexec /usr/bin/ssh -F %s "$@"\n' "$state/ssh_config" > "$state/bin/ssh"
        printf '#!/bin/sh\nexec /usr/bin/scp -F %s "$@"\n' "$state/ssh_config" > "$state/bin/scp"
        chmod +x "$state/bin/ssh" "$state/bin/scp"
        for i in $(seq 1 20); do
            if "$state/bin/ssh" -p "$port" root@127.0.0.1 'docker compose version' 2>/dev/null; then exit 0; fi
            sleep 0.25
        done
        echo "loopback sshd did not answer; see $state/sshd.log" >&2
        exit 1
        ;;
    stop)
        [ -f "$state/sshd.pid" ] && kill "$(cat "$state/sshd.pid")" 2>/dev/null || true
        ;;
    env)
        echo "export PATH=\"$state/bin:$stubs:\$PATH\""
        echo "export DOCKER_STANDIN_STATE=\"$state/local-docker\""
        echo "export SYSTEMCTL_STANDIN_STATE=\"$state/local-systemd\""
        ;;
    *)
        echo "usage: $0 start|stop|env [state-dir]" >&2
        exit 2
        ;;
esac

#!/usr/bin/env bash
# Builds bsm and runs the tests against a throwaway local PostgreSQL (installed from apt when missing),
# listening on 127.0.0.1:${BSM_TEST_PGPORT:-55432} with user postgres, password bsm, and a throwaway sshd (as root)
# on 127.0.0.1:55422 with user bsmtest, password bsm and a generated client key, for the SSH tunnel tests.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${BSM_TEST_PGPORT:-55432}
data=${BSM_TEST_PGDATA:-/tmp/bsm-test-pg}
bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ -z "$bin" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if ! as_pg "$bin/pg_isready" -q -h 127.0.0.1 -p "$port"; then
  # A cluster left by a killed run may hold a stale postmaster.pid; the cluster is throwaway, so start anew.
  rm -rf "$data"; mkdir -p "$data"; [ "$(id -u)" = 0 ] && chown postgres "$data"
  echo bsm > /tmp/bsm-test-pw; chmod 644 /tmp/bsm-test-pw
  as_pg "$bin/initdb" -D "$data" -U postgres --auth=scram-sha-256 --pwfile=/tmp/bsm-test-pw >/dev/null
  as_pg "$bin/pg_ctl" -s -D "$data" -l "$data/log" -o "-h 127.0.0.1 -p $port -k /tmp" -w start
fi
ssh=/tmp/bsm-test-ssh
if [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server >/dev/null
fi
if ! (echo >/dev/tcp/127.0.0.1/55422) 2>/dev/null; then
  rm -rf "$ssh"; mkdir -p "$ssh" /run/sshd
  ssh-keygen -q -t ed25519 -N '' -f "$ssh/host"; ssh-keygen -q -t ed25519 -N '' -f "$ssh/client"
  cp "$ssh/client.pub" "$ssh/authorized_keys"
  id bsmtest >/dev/null 2>&1 || useradd -m bsmtest
  echo bsmtest:bsm | chpasswd
  printf '%s\n' "ListenAddress 127.0.0.1" "Port 55422" "HostKey $ssh/host" "PidFile $ssh/pid" "PasswordAuthentication yes" \
    "AuthorizedKeysFile $ssh/authorized_keys" "StrictModes no" > "$ssh/config"
  /usr/sbin/sshd -f "$ssh/config" -E "$ssh/log"
fi
# host:port:user:password:client key:host key fingerprint
export BSM_TEST_SSH="127.0.0.1:55422:bsmtest:bsm:$ssh/client:$(ssh-keygen -lf "$ssh/host.pub" | cut -d' ' -f2)"
export BSM_TEST_PG="Host=127.0.0.1;Port=$port;Username=postgres;Password=bsm"
dotnet test BadgerSqlMigrate.sln "$@"

#!/usr/bin/env bash
# Stand-in for the K3 Cloud database server: installs Debian's PostgreSQL when it is missing, starts it
# on 127.0.0.1:55432 (data under /tmp) as the postgres user, and creates the k3cloud database from
# k3cloud.sql. Running it again leaves a running server and an existing database as they are.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=55432
data=/tmp/k3cloud-pgdata

bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ -z "$bin" ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq postgresql >/dev/null
  bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi

as_postgres() { if [ "$(id -un)" = postgres ]; then "$@"; else runuser -u postgres -- "$@"; fi; }

if [ ! -s "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  chown postgres:postgres "$data" 2>/dev/null || true
  as_postgres "$bin/initdb" -D "$data" -U postgres -A trust -E UTF8 >/dev/null
fi
if ! as_postgres "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  as_postgres "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $port -k /tmp" start >/dev/null
fi
psql=(psql -h 127.0.0.1 -p "$port" -U postgres -v ON_ERROR_STOP=1 -q)
if [ -z "$("${psql[@]}" -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname='k3cloud'")" ]; then
  "${psql[@]}" -d postgres -c "CREATE DATABASE k3cloud"
  "${psql[@]}" -d k3cloud -f "$here/k3cloud.sql" >/dev/null
fi
echo "k3cloud database on 127.0.0.1:$port"

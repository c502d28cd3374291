#!/usr/bin/env bash
# Starts a throwaway PostgreSQL cluster on 127.0.0.1 for runs and tests
# (installs Debian's postgresql when it is missing). Port: $PGPORT (default 55432).
set -euo pipefail
PGPORT=${PGPORT:-55432}
PGDATA_DIR=${PGDATA_DIR:-/tmp/telrerex-pg}
if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || ! id postgres >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
if ! "$BIN/pg_isready" -h 127.0.0.1 -p "$PGPORT" -q; then
  rm -rf "$PGDATA_DIR"
  mkdir -p "$PGDATA_DIR"
  chown postgres "$PGDATA_DIR"
  runuser -u postgres -- "$BIN/initdb" -D "$PGDATA_DIR" -U postgres --auth=trust >/dev/null
  runuser -u postgres -- "$BIN/pg_ctl" -D "$PGDATA_DIR" -l "$PGDATA_DIR/log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $PGPORT -k /tmp" start >/dev/null
fi
echo "PostgreSQL on 127.0.0.1:$PGPORT"

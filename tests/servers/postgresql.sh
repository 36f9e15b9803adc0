#!/usr/bin/env bash
# Starts a PostgreSQL server for the database tests on 127.0.0.1 with its data under /tmp; the
# superuser signs in with a password over TCP. Idempotent: does nothing when the server already
# runs. The tests read the same DORRAREL_PG_* variables, with the same defaults.
set -euo pipefail
PORT=${DORRAREL_PG_PORT:-15432}
DB_USER=${DORRAREL_PG_USER:-postgres}
DB_PASSWORD=${DORRAREL_PG_PASSWORD:-Dorrarel-Test-1}
DIR=${DORRAREL_PG_DIR:-/tmp/dorrarel-postgresql}
BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
AS_POSTGRES=()
[ "$(id -u)" -eq 0 ] && AS_POSTGRES=(runuser -u postgres --)

if "$BIN/pg_isready" --host=127.0.0.1 --port="$PORT" >/dev/null 2>&1; then
  exit 0
fi

if [ ! -f "$DIR/data/PG_VERSION" ]; then
  mkdir -p "$DIR"
  [ "$(id -u)" -eq 0 ] && chown postgres:postgres "$DIR"
  echo "$DB_PASSWORD" >"$DIR/pwfile"
  [ "$(id -u)" -eq 0 ] && chown postgres:postgres "$DIR/pwfile"
  "${AS_POSTGRES[@]}" "$BIN/initdb" --pgdata="$DIR/data" --username="$DB_USER" --pwfile="$DIR/pwfile" \
    --auth-host=scram-sha-256 --auth-local=peer >"$DIR/initdb.log" 2>&1
  rm -f "$DIR/pwfile"
fi

"${AS_POSTGRES[@]}" "$BIN/pg_ctl" --pgdata="$DIR/data" --log="$DIR/server.log" --wait \
  --options="-c listen_addresses=127.0.0.1 -c port=$PORT -c unix_socket_directories=$DIR" start >/dev/null
"$BIN/pg_isready" --host=127.0.0.1 --port="$PORT"

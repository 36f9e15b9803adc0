#!/usr/bin/env bash
# Starts a MariaDB server for the database tests on 127.0.0.1 with its data under /tmp, and a user
# with a password that may create databases. Idempotent: does nothing when the server already
# answers. Needs root (the server runs as the mysql user). The tests read the same
# DORRAREL_MYSQL_* variables, with the same defaults.
set -euo pipefail
PORT=${DORRAREL_MYSQL_PORT:-13306}
DB_USER=${DORRAREL_MYSQL_USER:-dorrarel}
DB_PASSWORD=${DORRAREL_MYSQL_PASSWORD:-Dorrarel-Test-1}
DIR=${DORRAREL_MYSQL_DIR:-/tmp/dorrarel-mariadb}
SOCKET=$DIR/mysqld.sock

if MYSQL_PWD=$DB_PASSWORD mysqladmin --host=127.0.0.1 --port="$PORT" --user="$DB_USER" ping >/dev/null 2>&1; then
  exit 0
fi

if [ ! -d "$DIR/data/mysql" ]; then
  mkdir -p "$DIR"
  chown mysql:mysql "$DIR"
  mariadb-install-db --no-defaults --user=mysql --datadir="$DIR/data" --skip-test-db >"$DIR/install.log" 2>&1
fi

if ! mysqladmin --socket="$SOCKET" --user=root ping >/dev/null 2>&1; then
  setsid mariadbd --no-defaults --user=mysql --datadir="$DIR/data" --bind-address=127.0.0.1 --port="$PORT" \
    --socket="$SOCKET" --pid-file="$DIR/mysqld.pid" --log-error="$DIR/error.log" </dev/null >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mysqladmin --socket="$SOCKET" --user=root ping >/dev/null 2>&1 && break
    sleep 0.5
  done
fi

mysql --socket="$SOCKET" --user=root <<SQL
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO '$DB_USER'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO '$DB_USER'@'localhost';
SQL
MYSQL_PWD=$DB_PASSWORD mysqladmin --host=127.0.0.1 --port="$PORT" --user="$DB_USER" ping

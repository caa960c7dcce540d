#!/usr/bin/env bash
# Starts the MariaDB server that holds the XD database, on 127.0.0.1 with a data folder of its own
# (initialised with --lower-case-table-names=1), and creates the XD database and its user.
# Installs MariaDB from Debian when it is missing. Running it again while the server is up only
# makes sure the database and user exist. The tests, .ci/run and the README use these settings:
#   XD_DB_HOST=127.0.0.1 XD_DB_PORT=3306 XD_DB_NAME=xd XD_DB_USER=xd XD_DB_PASSWORD=xd
#   XD_DB_DIR=/tmp/enterprise-mariadb (data, socket and log)
set -euo pipefail
: "${XD_DB_PORT:=3306}" "${XD_DB_NAME:=xd}" "${XD_DB_USER:=xd}" "${XD_DB_PASSWORD:=xd}"
: "${XD_DB_DIR:=/tmp/enterprise-mariadb}"

if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
PATH="$PATH:/usr/sbin"
socket="$XD_DB_DIR/mariadb.sock"
client() { mariadb --protocol=socket -S "$socket" -uroot "$@"; }

if ! client -e "select 1" >/dev/null 2>&1; then
  if [ ! -d "$XD_DB_DIR/data/mysql" ]; then
    mkdir -p "$XD_DB_DIR/data"
    chown -R mysql:mysql "$XD_DB_DIR" 2>/dev/null || true
    mariadb-install-db --user=mysql --datadir="$XD_DB_DIR/data" --lower-case-table-names=1 \
      --auth-root-authentication-method=socket --skip-test-db >"$XD_DB_DIR/install.log" 2>&1
  fi
  chown -R mysql:mysql "$XD_DB_DIR" 2>/dev/null || true
  nohup mariadbd --user=mysql --datadir="$XD_DB_DIR/data" --socket="$socket" --port="$XD_DB_PORT" \
    --bind-address=127.0.0.1 --lower-case-table-names=1 --pid-file="$XD_DB_DIR/mariadb.pid" \
    --log-error="$XD_DB_DIR/error.log" --skip-name-resolve >/dev/null 2>&1 &
  for _ in $(seq 1 60); do client -e "select 1" >/dev/null 2>&1 && break; sleep 1; done
fi
client -e "select 1" >/dev/null || { cat "$XD_DB_DIR/error.log" >&2; exit 1; }
client <<SQL
CREATE DATABASE IF NOT EXISTS \`$XD_DB_NAME\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS '$XD_DB_USER'@'127.0.0.1' IDENTIFIED BY '$XD_DB_PASSWORD';
CREATE USER IF NOT EXISTS '$XD_DB_USER'@'localhost' IDENTIFIED BY '$XD_DB_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO '$XD_DB_USER'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO '$XD_DB_USER'@'localhost';
FLUSH PRIVILEGES;
SQL
echo "MariaDB on 127.0.0.1:$XD_DB_PORT, database $XD_DB_NAME, user $XD_DB_USER"

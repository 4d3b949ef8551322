#!/usr/bin/env bash
# Installs MariaDB when it is missing, starts it on 127.0.0.1:3306 with lower_case_table_names=1
# (the code names one RCCP table both ServerIdentifications and serveridentifications) and loads
# the service's schema (src/Sql/schema.sql) and the stand-ins' schema (stubs/rccp.sql).
# Data stays in .run/mariadb; running it again only reloads the schemas.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run="$top/.run"
data="$run/mariadb"
sock="$run/mariadb.sock"

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server mariadb-client
fi

mkdir -p "$run"
if ! mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1; then
  [ -d "$data/mysql" ] || mariadb-install-db --user=root --datadir="$data" >"$run/mariadb-install.log" 2>&1
  setsid mariadbd --user=root --datadir="$data" --socket="$sock" --pid-file="$run/mariadb.pid" \
    --bind-address=127.0.0.1 --port=3306 --lower-case-table-names=1 \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    >"$run/mariadb.log" 2>&1 < /dev/null &
  for _ in $(seq 60); do
    mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1 && break
    sleep 1
  done
fi

# The anonymous users that mariadb-install-db makes would take TCP logins from 127.0.0.1.
mariadb --socket="$sock" -uroot <<'SQL'
DELETE FROM mysql.global_priv WHERE User = '';
FLUSH PRIVILEGES;
CREATE USER IF NOT EXISTS 'superbug'@'%' IDENTIFIED BY 'superbug';
GRANT ALL PRIVILEGES ON *.* TO 'superbug'@'%';
SQL
mariadb --socket="$sock" -uroot < "$top/src/Sql/schema.sql"
mariadb --socket="$sock" -uroot < "$top/stubs/rccp.sql"
echo "MariaDB is up on 127.0.0.1:3306"

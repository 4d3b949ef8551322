#!/usr/bin/env bash
# Builds and starts the stand-ins for the servers that can't be had here, each on 127.0.0.1:
#   SQL Server (RccpDB)                          stubs/SqlServer  port 1433, runs statements on MariaDB database rccp
#   Apache Doris (DorisDB)                       stubs/Doris      port 9030, relays to MariaDB, mapping catalog names
#   central server, rule API and company portal  stubs/Http       port 5080
# MariaDB must be up first (scripts/mariadb.sh). Logs and the HTTP stand-in's files go to .run/.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run="$top/.run"
mkdir -p "$run"
[ -f "$run/jobs.json" ] || echo '[]' > "$run/jobs.json"

start() { # name port args...
  local name=$1 port=$2; shift 2
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    echo "$name stand-in already answers on 127.0.0.1:$port"
    return
  fi
  dotnet build "$top/stubs/$name" -c Release -o "$run/stubs/$name" >"$run/$name-build.log" 2>&1 \
    || { cat "$run/$name-build.log"; exit 1; }
  setsid dotnet "$run/stubs/$name/$name.dll" "$@" >"$run/$name.log" 2>&1 < /dev/null &
  for _ in $(seq 60); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
      echo "$name stand-in is up on 127.0.0.1:$port"
      return
    fi
    sleep 1
  done
  echo "$name stand-in did not start; see $run/$name.log" >&2
  cat "$run/$name.log" >&2
  exit 1
}

start SqlServer 1433 --port 1433 --mariadb "Server=127.0.0.1;Port=3306;User ID=superbug;Password=superbug;Database=rccp"
start Doris 9030 --port 9030 --upstream 127.0.0.1:3306
start Http 5080 --urls http://127.0.0.1:5080 --JobsFile "$run/jobs.json" --RequestLog "$run/requests.jsonl"

#!/usr/bin/env bash
# ./run.sh build | test | start
#   build: builds the program.
#   test:  installs and starts MariaDB (Debian's mariadb-server) if needed, loads db/schema.sql into a fresh
#          nutricion_test database, builds and runs the tests (they start the stand-in of stubs/ themselves).
#   start: installs and starts MariaDB if needed, loads db/schema.sql into nutricion, starts the stand-in of
#          stubs/ on 127.0.0.1:5081 and the program on 127.0.0.1:5080.
set -euo pipefail
cd "$(dirname "$0")"

mariadb_up() {
  if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
  fi
  if ! mariadb -e "SELECT 1" >/dev/null 2>&1; then
    rm -f /run/mysqld/mysqld.pid  # a killed server's pid file (its pid may live on as a zombie) stops the start
    service mariadb start >/dev/null 2>&1 || true
    for _ in $(seq 60); do mariadb -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
  fi
  for host in localhost 127.0.0.1; do
    mariadb -e "CREATE USER IF NOT EXISTS 'endpoints'@'$host' IDENTIFIED BY 'endpoints';
                GRANT ALL ON \`nutricion%\`.* TO 'endpoints'@'$host';"
  done
}

case "${1:-}" in
  build)
    dotnet build src ;;
  test)
    mariadb_up
    mariadb -e "DROP DATABASE IF EXISTS nutricion_test; CREATE DATABASE nutricion_test CHARACTER SET utf8mb4;"
    mariadb nutricion_test < db/schema.sql
    status=0
    dotnet test tests/Endpoints.Tests 2>&1 | tee /tmp/endpoints-test.log || status=$?
    # the plain closing line: N passed, N failed
    sed -n "s/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p" /tmp/endpoints-test.log
    exit $status ;;
  start)
    mariadb_up
    mariadb -e "CREATE DATABASE IF NOT EXISTS nutricion CHARACTER SET utf8mb4;"
    mariadb nutricion < db/schema.sql
    dotnet build stubs >/dev/null
    dotnet run --no-build --project stubs -- --urls http://127.0.0.1:5081 &
    trap 'kill $! 2>/dev/null' EXIT
    export Sincronizacion__InternacionHost=http://127.0.0.1:5081 Sincronizacion__AlergiasHost=http://127.0.0.1:5081 \
           Sincronizacion__OrdenesMedicasHost=http://127.0.0.1:5081
    dotnet run --project src -- --urls http://127.0.0.1:5080 ;;
  *)
    echo "usage: ./run.sh build | test | start" >&2; exit 2 ;;
esac

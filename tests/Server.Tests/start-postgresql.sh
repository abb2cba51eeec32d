#!/usr/bin/env bash
# Starts Debian's PostgreSQL on 127.0.0.1:5432 for the server's migration test (029 -m), installing it when missing,
# with the login and database the test names (continua/continua). Safe to run again.
set -euo pipefail
if ! dpkg-query -W -f='${Status}' postgresql 2>/dev/null | grep -q "install ok installed"; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
sql() { su postgres -c "psql -tAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname='continua'")" = 1 ] || sql "CREATE ROLE continua LOGIN PASSWORD 'continua'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname='continua'")" = 1 ] || su postgres -c "createdb -O continua continua"
echo "PostgreSQL is listening on 127.0.0.1:5432"

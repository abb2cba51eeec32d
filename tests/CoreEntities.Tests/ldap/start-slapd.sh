#!/usr/bin/env bash
# Starts Debian's slapd on 127.0.0.1 with the test directory (test-tree.ldif) for the LDAP tests of 018.
# Installs slapd and ldap-utils when missing. Port: LDAP_TEST_PORT (default 10389); the server's files go in
# LDAP_TEST_DIR (default /tmp/continua-slapd); a slapd this script started before is stopped first.
set -euo pipefail
export PATH="$PATH:/usr/sbin:/sbin"
here="$(cd "$(dirname "$0")" && pwd)"
port="${LDAP_TEST_PORT:-10389}"
dir="${LDAP_TEST_DIR:-/tmp/continua-slapd}"

missing=()
for package in slapd ldap-utils; do
  dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q "install ok installed" || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

if [ -f "$dir/slapd.pid" ] && kill -0 "$(cat "$dir/slapd.pid")" 2>/dev/null; then
  kill "$(cat "$dir/slapd.pid")"
  for _ in $(seq 50); do kill -0 "$(cat "$dir/slapd.pid" 2>/dev/null)" 2>/dev/null || break; sleep 0.1; done
fi
rm -rf "$dir"
mkdir -p "$dir/db"

cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad-accounts.schema
pidfile $dir/slapd.pid
argsfile $dir/slapd.args
modulepath /usr/lib/ldap
moduleload back_mdb

database mdb
suffix "dc=continua,dc=test"
rootdn "cn=admin,dc=continua,dc=test"
rootpw admin-secret
directory $dir/db
maxsize 10485760
access to attrs=userPassword by anonymous auth by self read by * none
access to * by * read
CONF

slapadd -q -f "$dir/slapd.conf" -l "$here/test-tree.ldif"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"

for _ in $(seq 100); do
  if ldapsearch -x -LLL -H "ldap://127.0.0.1:$port/" -b "dc=continua,dc=test" -s base dn >/dev/null 2>&1; then
    echo "slapd is listening on ldap://127.0.0.1:$port/ (pid $(cat "$dir/slapd.pid"))"
    exit 0
  fi
  sleep 0.1
done
echo "slapd did not start on 127.0.0.1:$port" >&2
exit 1

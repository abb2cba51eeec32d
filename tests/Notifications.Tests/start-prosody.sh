#!/bin/bash
# Starts Debian's prosody (installed when missing, with openssl) on 127.0.0.1:5322 for the XMPP notification tests: domain
# ci.test with the accounts ci-bot and bob (password "secret"), rooms on conference.ci.test, STARTTLS offered with a
# self-signed certificate, plaintext sign-in allowed. Its files are under /tmp/notifications-prosody.
# Usage: bash tests/Notifications.Tests/start-prosody.sh   (stop: kill "$(cat /tmp/notifications-prosody/prosody.pid)")
set -e
if ! command -v prosody >/dev/null 2>&1 || ! command -v openssl >/dev/null 2>&1; then
	apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y prosody openssl
fi

DIR=/tmp/notifications-prosody
mkdir -p "$DIR/data"
if [ -f "$DIR/prosody.pid" ] && kill -0 "$(cat "$DIR/prosody.pid")" 2>/dev/null; then
	exit 0
fi
if [ ! -f "$DIR/ci.test.key" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ci.test" \
		-keyout "$DIR/ci.test.key" -out "$DIR/ci.test.crt" 2>/dev/null
fi
cat > "$DIR/prosody.cfg.lua" <<CONFIG
pidfile = "$DIR/prosody.pid"
data_path = "$DIR/data"
run_as_root = true
interfaces = { "127.0.0.1" }
c2s_ports = { 5322 }
s2s_ports = { }
c2s_direct_tls_ports = { }
http_ports = { }
https_ports = { }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
storage = "internal"
modules_enabled = { "roster"; "saslauth"; "tls"; "disco"; "ping"; "posix"; "offline" }
certificates = "$DIR"
log = { info = "$DIR/prosody.log" }
VirtualHost "ci.test"
	ssl = { certificate = "$DIR/ci.test.crt"; key = "$DIR/ci.test.key" }
Component "conference.ci.test" "muc"
	muc_room_locking = false
	muc_log_all_rooms = true
	muc_room_default_persistent = true
	modules_enabled = { "muc_mam" }
CONFIG

for user in ci-bot bob; do
	prosodyctl --config "$DIR/prosody.cfg.lua" register "$user" ci.test secret
done
prosody -D --config "$DIR/prosody.cfg.lua"
for _ in $(seq 50); do
	(echo > /dev/tcp/127.0.0.1/5322) 2>/dev/null && exit 0
	sleep 0.2
done
echo "prosody did not start; see $DIR/prosody.log" >&2
exit 1

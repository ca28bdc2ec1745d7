#!/bin/sh
# Makes the licensing server stand-in's TLS certificate for 127.0.0.1 and localhost, and has this
# machine trust it. Usage: make-cert.sh [directory]
set -e
dir="${1:-$(dirname "$0")}"
[ -f "$dir/licence-server.crt" ] && [ -f /usr/local/share/ca-certificates/licence-server.crt ] && exit 0
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$dir/licence-server.key" -out "$dir/licence-server.crt" 2>/dev/null
cp "$dir/licence-server.crt" /usr/local/share/ca-certificates/licence-server.crt
update-ca-certificates >/dev/null 2>&1

#!/bin/sh
# Makes the TLS certificate of the stand-in servers on this machine (the licensing server and the
# S3 server), for 127.0.0.1 and localhost, and has this machine trust it. Writes
# stubs/localhost.crt and stubs/localhost.key once.
set -e
dir="$(cd "$(dirname "$0")" && pwd)"
[ -f "$dir/localhost.crt" ] && [ -f /usr/local/share/ca-certificates/stubs-localhost.crt ] && cmp -s "$dir/localhost.crt" /usr/local/share/ca-certificates/stubs-localhost.crt && exit 0
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/stubs-localhost.crt
update-ca-certificates >/dev/null 2>&1

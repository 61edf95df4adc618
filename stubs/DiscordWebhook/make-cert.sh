#!/usr/bin/env bash
# Makes the Discord stand-in's self-signed certificate for localhost (once) and has Mono trust it.
set -euo pipefail
cd "$(dirname "$0")"
[ -f localhost.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
  -addext subjectAltName=DNS:localhost -addext basicConstraints=critical,CA:TRUE \
  -keyout localhost.key -out localhost.pem 2>/dev/null
cert-sync --user localhost.pem >/dev/null

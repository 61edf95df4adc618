#!/usr/bin/env bash
# Makes the Discord stand-in's self-signed certificate for localhost (once) and has Mono trust it.
set -euo pipefail
cd "$(dirname "$0")"
[ -f localhost.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
  -addext subjectAltName=DNS:localhost -addext basicConstraints=critical,CA:TRUE \
  -keyout localhost.key -out localhost.pem 2>/dev/null
# Twice: when it replaces a trusted certificate of the same subject, cert-sync (Mono 6.8) deletes
# the new one from its BTLS store in the same pass; the second pass puts it back.
cert-sync --user localhost.pem >/dev/null
cert-sync --user localhost.pem >/dev/null

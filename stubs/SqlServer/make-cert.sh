#!/usr/bin/env bash
# Makes the SQL Server stand-in's TLS certificate for localhost, once, and has this machine trust
# it (needs root, and the openssl and ca-certificates packages).
set -euo pipefail
dir="${SCREENER_SQL_CERT_DIR:-$HOME/.local/share/screener-sql-standin}"
mkdir -p "$dir"
if [ ! -f "$dir/localhost.crt" ] || [ ! -f "$dir/localhost.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/screener-sql-standin.crt
update-ca-certificates >/dev/null 2>&1
echo "$dir"

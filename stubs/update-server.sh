#!/bin/bash
# Stand-in for the update download server: serves <folder> as https://downloads.example/ on
# 127.0.0.1:443 until stopped, so <folder>/updates/packages/<name>.zip answers the package's address.
# Usage (as root): stubs/update-server.sh <folder>
set -e
here=$(cd "$(dirname "$0")" && pwd)
cert=$here/downloads.example.pem key=$here/downloads.example.key
[ -f "$cert" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=downloads.example \
  -addext subjectAltName=DNS:downloads.example -keyout "$key" -out "$cert" 2>/dev/null
grep -q '^127\.0\.0\.1[[:space:]]\+downloads\.example$' /etc/hosts || echo '127.0.0.1 downloads.example' >> /etc/hosts
echo "serving $1 as https://downloads.example/; start InstallerPayload with SSL_CERT_FILE=$cert"
exec python3 "$here/update-server.py" "$1" "$cert" "$key"

#!/usr/bin/env bash
# Starts the stand-in portal (stubs/Portal) for https://portal.example and https://us.portal.example on
# 127.0.0.1:443, publishing the game stand-in (stubs/Game). Needs root: it trusts a local CA and edits /etc/hosts.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s ca-certificates-mono >/dev/null 2>&1; then apt-get update && apt-get install -y ca-certificates-mono; fi
mkdir -p certs
if [ ! -f certs/portal.key ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Longer stand-in CA $(date +%s)" \
    -keyout certs/ca.key -out certs/ca.crt -addext basicConstraints=critical,CA:TRUE
  openssl req -newkey rsa:2048 -nodes -subj "/CN=portal.example" -keyout certs/portal.key -out certs/portal.csr
  printf 'subjectAltName=DNS:portal.example,DNS:us.portal.example\n' > certs/san.ext
  openssl x509 -req -in certs/portal.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial -days 365 \
    -extfile certs/san.ext -out certs/portal.crt
fi
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/longer-stand-in-ca.crt; then   # another checkout's CA
  cp certs/ca.crt /usr/local/share/ca-certificates/longer-stand-in-ca.crt
  update-ca-certificates
fi
grep -q ' portal.example' /etc/hosts || echo '127.0.0.1 portal.example us.portal.example' >> /etc/hosts
dotnet build Game -v q -nologo
exec dotnet run --project Portal -- --urls https://127.0.0.1:443 \
  --Kestrel:Certificates:Default:Path="$PWD/certs/portal.crt" --Kestrel:Certificates:Default:KeyPath="$PWD/certs/portal.key" "$@"

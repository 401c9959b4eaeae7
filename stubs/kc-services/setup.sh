#!/usr/bin/env bash
# Sets up the KC services stand-in on this machine (run as root): the KC host names in /etc/hosts,
# a local CA and a certificate for those names, the CA trusted by the system and by Mono, and the
# stand-in built.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
hosts="telemetry-gateway.example members-api.example community-api.example portal.example releases.example"
dir=/var/lib/raldabex-kc-stub
mkdir -p "$dir"

grep -q "members-api.example" /etc/hosts || echo "127.0.0.1 $hosts" >> /etc/hosts

if [ ! -f "$dir/server.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Raldabex KC stand-in CA" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
  san=$(for h in $hosts; do printf 'DNS:%s,' "$h"; done)
  openssl req -newkey rsa:2048 -nodes -subj "/CN=kc-services" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "${san%,}" > "$dir/ext.cnf"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial -days 3650 \
    -extfile "$dir/ext.cnf" -out "$dir/server.crt" 2>/dev/null
  openssl pkcs12 -export -in "$dir/server.crt" -inkey "$dir/server.key" -out "$dir/server.pfx" -passout pass:
fi
if ! cmp -s "$dir/ca.crt" /usr/local/share/ca-certificates/raldabex-kc-stub.crt; then
  cp "$dir/ca.crt" /usr/local/share/ca-certificates/raldabex-kc-stub.crt
  update-ca-certificates >/dev/null 2>&1
fi
dotnet build "$here/KcServices.csproj" -c Release -o "$dir/app" -v q -nologo >"$dir/build.log" || { cat "$dir/build.log"; exit 1; }

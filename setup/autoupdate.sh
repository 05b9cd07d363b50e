#!/bin/bash
# Auto-update: the update-server stand-in (stubs/updateserver) on https://update.example (127.0.0.1:443) with a
# certificate from a local CA that the system and Mono trust. Idempotent; run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all DEBIAN_FRONTEND=noninteractive
command -v openssl >/dev/null || apt-get install -y -q openssl
state=/var/lib/mec-updateserver
mkdir -p "$state"

# The host name the plug-in posts to points at this machine.
grep -qE '^127\.0\.0\.1[[:space:]]+update\.example([[:space:]]|$)' /etc/hosts || echo '127.0.0.1 update.example' >> /etc/hosts

# A local CA and the server's certificate for update.example; the CA goes into Mono's machine trust store.
if [ ! -f "$state/server.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj '/CN=MEC update stand-in CA' \
        -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj '/CN=update.example' -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:update.example\nextendedKeyUsage=serverAuth\n' > "$state/server.ext"
    openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial -days 3650 \
        -extfile "$state/server.ext" -out "$state/server.crt" 2>/dev/null
    openssl pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey "$state/server.key" -in "$state/server.crt" -out "$state/server.pfx"
fi
if ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/mec-update-standin.crt; then
    command -v update-ca-certificates >/dev/null || apt-get install -y -q ca-certificates
    cp "$state/ca.crt" /usr/local/share/ca-certificates/mec-update-standin.crt
    update-ca-certificates >/dev/null 2>&1   # its hook syncs the system bundle into Mono's store (cert-sync)
fi

dotnet build -v q stubs/updateserver/updateserver.csproj >/dev/null

# Answers when a server on 127.0.0.1:443 shows a valid certificate for update.example from this CA.
up() { openssl s_client -connect 127.0.0.1:443 -servername update.example -verify_hostname update.example \
    -verify_return_error -CAfile "$state/ca.crt" </dev/null >/dev/null 2>&1; }
if ! up; then
    nohup mono build/updateserver.exe stubs/updateserver/files "$state/server.pfx" >"$state/server.log" 2>&1 &
    echo $! > "$state/server.pid"
    for i in $(seq 60); do up && break; sleep 0.5; done
    up || { cat "$state/server.log"; exit 1; }
fi
echo "update server stand-in on https://update.example (127.0.0.1:443)"

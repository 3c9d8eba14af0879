#!/usr/bin/env bash
# Setup for the mail stand-in (jobs 15 and 16), run as root once per machine: makes a local
# certificate authority and a server certificate for DNS:localhost with openssl, and makes the
# system and Mono trust that CA (update-ca-certificates, then cert-sync into Mono's store).
# Files go to $MLN_MAIL_CERTS (default /usr/local/share/mln-mail): ca.crt, server.crt, server.key.
set -euo pipefail
d="${MLN_MAIL_CERTS:-/usr/local/share/mln-mail}"
mkdir -p "$d"
if [ ! -s "$d/ca.crt" ] || [ ! -s "$d/ca.key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=MoistureLinkNeo local mail CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$d/ca.key" -out "$d/ca.crt" 2>/dev/null
    rm -f "$d/server.crt"
fi
if [ ! -s "$d/server.crt" ]; then
    openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=localhost" \
        -keyout "$d/server.key" -out "$d/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' > "$d/server.ext"
    openssl x509 -req -sha256 -days 3650 -in "$d/server.csr" -CA "$d/ca.crt" -CAkey "$d/ca.key" \
        -CAcreateserial -extfile "$d/server.ext" -out "$d/server.crt" 2>/dev/null
    rm -f "$d/server.csr" "$d/server.ext"
fi
chmod 644 "$d/ca.crt" "$d/server.crt" "$d/server.key"
chmod 600 "$d/ca.key"
cp "$d/ca.crt" /usr/local/share/ca-certificates/mln-mail-ca.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
echo "mail stand-in certificates in $d; CA trusted by the system and Mono"

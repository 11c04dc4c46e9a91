#!/usr/bin/env bash
# Makes, once per machine, the self-signed certificate for localhost, 127.0.0.1 and ::1 that the
# HttpListener stand-in (HttpListener.cs) serves TLS with, and has the machine and Mono trust it.
# Later runs reuse it: two trusted certificates with the same subject break Mono's lookup.
# Prints the path of the PFX to set in ALVOVIO_WEBSOCKETS_CERT.
set -euo pipefail
dir=/usr/local/share/alvovio-websockets
crt=/usr/local/share/ca-certificates/alvovio-websockets-localhost.crt
if [ ! -f "$dir/localhost.pfx" ] || [ ! -f "$crt" ]; then
  mkdir -p "$dir"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$dir/localhost.key" -out "$dir/localhost.crt" \
    -subj "/O=Alvovio WebSockets stand-in/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1,DNS:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  # PKCS#12 in the form Mono reads (OpenSSL 3's default it cannot), no password.
  openssl pkcs12 -export -inkey "$dir/localhost.key" -in "$dir/localhost.crt" -out "$dir/localhost.pfx" -passout pass: \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  cp "$dir/localhost.crt" "$crt"
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
echo "$dir/localhost.pfx"

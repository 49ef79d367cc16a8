#!/bin/sh
# Stand-in for the public certificates of the outside services (not to be had here): makes a local
# CA and a server certificate for 127.0.0.1 (once, in $STANDIN_CERT_DIR, default
# ~/.config/.mono/standin), gives the certificate and key to Mono's HttpListener for the stand-in
# server's https port (~/.config/.mono/httplistener/<port>.pfx, which StandInServer reads) and trusts
# the CA for this user in Mono's certificate store (cert-sync --user), so that Mono clients accept
# https://127.0.0.1:<port>/ with every check in force.
# Usage: trust-cert.sh <httpsPort>
set -e
port="$1"
if [ -z "$port" ]; then
    echo "Usage: trust-cert.sh <httpsPort>" >&2
    exit 2
fi
dir="${STANDIN_CERT_DIR:-$HOME/.config/.mono/standin}"
listener="$HOME/.config/.mono/httplistener"
mkdir -p "$dir" "$listener"

if [ ! -f "$dir/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=StandInServer local CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=127.0.0.1" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
    # The address only as an IP SAN (no DNS names), so that host checks by IP and by CN both hold.
    printf 'subjectAltName=IP:127.0.0.1\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > "$dir/server.ext"
    openssl x509 -req -sha256 -days 825 -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
        -extfile "$dir/server.ext" -out "$dir/server.crt" 2>/dev/null
fi

# PKCS#12 with an empty password and the SHA1/3DES ciphers that Mono's TLS reads.
openssl pkcs12 -export -in "$dir/server.crt" -inkey "$dir/server.key" -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$listener/$port.pfx"
cert-sync --quiet --user "$dir/ca.crt"
echo "https://127.0.0.1:$port/ uses $dir/server.crt; CA $dir/ca.crt trusted for $(id -un) by Mono"

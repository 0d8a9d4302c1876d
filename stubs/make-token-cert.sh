#!/usr/bin/env bash
# Stand-in for the USB token that holds the user's signing certificate: makes a self-signed
# RSA test certificate and puts it, with its private key, into Mono's current-user My store,
# where Program (and the tests) find it. The PFX stays in stubs/token/ (password "test"), so a
# second run puts the same certificate in again.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/token"
mkdir -p "$dir"
if [ ! -f "$dir/test.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -sha256 \
  -subj "/CN=Cong ty Thu nghiem/O=Test Token" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
  openssl pkcs12 -export -legacy -passout pass:test -inkey "$dir/key.pem" -in "$dir/cert.pem" -out "$dir/test.pfx"
fi
# A second token for the tests, kept out of the store: Mono's X509Certificate2.PrivateKey won't
# hand out its DSA key and throws, as reading a CNG-held key as RSACryptoServiceProvider does on Windows.
if [ ! -f "$dir/dsa.pfx" ]; then
  openssl req -x509 -newkey dsa:<(openssl dsaparam 2048 2>/dev/null) -nodes -days 365 \
  -subj "/CN=Cong ty Thu nghiem DSA/O=Test Token" -keyout "$dir/dsa-key.pem" -out "$dir/dsa-cert.pem" 2>/dev/null
  openssl pkcs12 -export -legacy -passout pass:test -inkey "$dir/dsa-key.pem" -in "$dir/dsa-cert.pem" -out "$dir/dsa.pfx"
fi
certmgr -add -c -p test My "$dir/test.pfx" >/dev/null
certmgr -importKey -p test My "$dir/test.pfx" >/dev/null
echo "token: $dir/test.pfx in the current user's My store"

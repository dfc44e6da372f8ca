#!/usr/bin/env bash
# Makes the test certificates in folder $1 (default: certs), with PKCS#12 algorithms that Mono reads:
#   vrep.pfx   the gateway's certificate with its key, for the gateway stand-in (no password)
#   vrep.cer   its public certificate: solvodexCert1 and the program's VrepCertificate setting
#   firma.pfx  the company's certificate with its key, password "heslo": solvodexCert2 as "firma.pfx;heslo"
#   firma.b64  its public certificate as base64 text: solvodexCert3
set -euo pipefail
dir=${1:-certs}
mkdir -p "$dir"
cd "$dir"
make() { # name subject password
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "$2" -keyout "$1.key" -out "$1.pem" 2>/dev/null
  openssl pkcs12 -export -in "$1.pem" -inkey "$1.key" -out "$1.pfx" -passout "pass:$3" \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  openssl x509 -in "$1.pem" -outform DER -out "$1.cer"
  rm "$1.key" "$1.pem"
}
make vrep "/C=CZ/O=CSSZ test/CN=localhost" ""
make firma "/C=CZ/O=Firma test/CN=Firma test" heslo
base64 -w0 firma.cer > firma.b64

#!/usr/bin/env bash
# Prepares this machine for the tests, builds everything and runs the tests:
# Debian's yt-dlp for the video-page test, and a certificate for 127.0.0.1 that the system trusts,
# since yt-dlp trusts only the system's store (the test's HTTPS server uses the same certificate).
set -euo pipefail
cd "$(dirname "$0")/.."
sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"

if ! command -v yt-dlp >/dev/null; then
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq --no-install-recommends yt-dlp openssl ca-certificates >/dev/null
fi

export SELROREX_TEST_CERT="${SELROREX_TEST_CERT:-/tmp/selrorex-test-cert/localhost.pfx}"
dir="$(dirname "$SELROREX_TEST_CERT")"
# Made again when missing, about to expire, or no longer in the system's store.
if [ ! -f "$SELROREX_TEST_CERT" ] || [ ! -f /usr/local/share/ca-certificates/selrorex-test.crt ] ||
   ! openssl x509 -checkend 86400 -noout -in "$dir/cert.pem" >/dev/null 2>&1; then
  mkdir -p "$dir"
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
  openssl pkcs12 -export -out "$SELROREX_TEST_CERT" -inkey "$dir/key.pem" -in "$dir/cert.pem" -passout pass:
  $sudo cp "$dir/cert.pem" /usr/local/share/ca-certificates/selrorex-test.crt
  $sudo update-ca-certificates >/dev/null
fi

dotnet build SelroRex.sln
dotnet test SelroRex.sln --no-build

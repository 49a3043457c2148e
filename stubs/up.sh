#!/usr/bin/env bash
# Installs what the client needs (Mono, Xvfb, a PDF printer), builds and starts the stub of the BoatApp server on
# https://localhost unless it already answers, and makes Mono trust the certificate it made.
set -eu
cd "$(dirname "$0")/.."
need=""
for p in mono-complete xvfb curl openssl cups printer-driver-cups-pdf; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need; fi
# A PDF printer stands in for the act printer: each print lands as a PDF in ~/PDF.
pgrep -x cupsd >/dev/null || cupsd
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpoptions -d PDF >/dev/null
cert=stubs/Server/bin/Release/net10.0/localhost.pem
if ! curl -sk -o /dev/null https://localhost/static/boat-icon.svg; then
  dotnet build stubs/Server -c Release -v q -nologo
  dotnet build stubs/Setup -c Release -v q -nologo
  rm -f "$cert"
  # exec with every stream redirected, so that no shell holds the caller's output open.
  (cd stubs/Server/bin/Release/net10.0 && exec nohup dotnet Server.dll > stub.log 2>&1 < /dev/null) &
  for i in $(seq 60); do curl -sk -o /dev/null https://localhost/static/boat-icon.svg && break; sleep 1; done
fi
# Mono's store names a certificate by its subject, the same at every start: drop the last one first.
rm -f ~/.config/.mono/new-certs/Trust/"$(openssl x509 -noout -subject_hash -in "$cert")".0
cert-sync --quiet --user "$cert"

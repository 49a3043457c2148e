#!/usr/bin/env bash
# Installs what the client needs (Mono, Xvfb), builds and starts the stub of the BoatApp server on
# https://localhost unless it already answers, and makes Mono trust the certificate it made.
set -eu
cd "$(dirname "$0")/.."
need=""
for p in mono-complete xvfb curl; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need; fi
cert=stubs/Server/bin/Release/net10.0/localhost.pem
if ! curl -sk -o /dev/null https://localhost/static/boat-icon.svg; then
  dotnet build stubs/Server -c Release -v q -nologo
  rm -f "$cert"
  (cd stubs/Server/bin/Release/net10.0 && nohup dotnet Server.dll > stub.log 2>&1 &)
  for i in $(seq 60); do curl -sk -o /dev/null https://localhost/static/boat-icon.svg && break; sleep 1; done
fi
cert-sync --quiet --user "$cert"

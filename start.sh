#!/usr/bin/env bash
# The start command: starts the server stub, builds the client and runs it against the stub.
set -eu
cd "$(dirname "$0")"
bash stubs/up.sh
dotnet build src -c Release -v q -nologo
BOATAPP_SERVER=https://localhost exec mono src/bin/Release/net48/BoatApp.exe "$@"

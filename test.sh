#!/usr/bin/env bash
# The test command: installs what is missing, starts the server stub, builds and runs every test.
set -eu
cd "$(dirname "$0")"
bash stubs/up.sh
export BOATAPP_SERVER=https://localhost
xvfb-run -a dotnet test tests -nologo "$@"

#!/usr/bin/env bash
# The test command: installs what the tests need, builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

bash tests/servers.sh start
trap 'bash tests/servers.sh stop' EXIT
dotnet build src/SelreTra -f net10.0-windows
dotnet build src/SelreTra -f net10.0
dotnet test tests/SelreTra.Tests

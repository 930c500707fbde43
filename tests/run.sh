#!/usr/bin/env bash
# The test command: installs what the tests need, builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build src/SelreTra -f net10.0
dotnet test tests/SelreTra.Tests

#!/usr/bin/env bash
# Builds the solution and runs all tests on a clean checkout.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/start-postgres.sh
export TELREREX_TEST_DB="Host=127.0.0.1;Port=${PGPORT:-55432};Username=postgres;Database=telrerex_tests"
dotnet build TelreRex.Enterprise.sln -c Release
dotnet test TelreRex.Enterprise.sln -c Release --no-build --logger "console;verbosity=normal"

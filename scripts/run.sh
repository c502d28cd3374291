#!/usr/bin/env bash
# Starts the throwaway PostgreSQL on 127.0.0.1:55432 and runs the server (TelreRex.Enterprise.App) with
# TelreRex.Enterprise.App/appsettings.linux.json (StorageScheme DB, Kestrel on http://127.0.0.1:8001).
# The settings file is read after environment variables, so change settings in that file.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/start-postgres.sh
# The content root is the working folder, where appsettings.linux.json is read from.
cd TelreRex.Enterprise.App
exec dotnet run --project TelreRex.Enterprise.App.csproj --artifacts-path "${ARTIFACTS_PATH:-/tmp/art/run}"

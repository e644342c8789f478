#!/usr/bin/env bash
# Builds the whole solution, starts the stand-ins the tests need, runs every test under Mono,
# and stops the stand-ins again.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Enterprise.sln -nologo -v q

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "${data:-}"' EXIT
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 18433 "$data" > /tmp/kx-sqlserver-stand-in.log 2>&1 & pids+=($!)
mono stubs/LicensingServer/bin/Debug/net48/LicensingServer.exe 18091 > /tmp/kx-licensing-stand-in.log 2>&1 & pids+=($!)
sleep 1

dotnet test tests/Enterprise.Tests.csproj --no-build -nologo

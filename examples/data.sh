#!/usr/bin/env bash
# Starts the SQL Server stand-in, writes and reads a row through KxData under Mono, and stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build examples/DataRoundTrip/DataRoundTrip.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 8433 "$data" & server=$!
trap 'kill $server; rm -rf "$data"' EXIT
sleep 1
mono examples/DataRoundTrip/bin/Debug/net48/DataRoundTrip.exe "$@"

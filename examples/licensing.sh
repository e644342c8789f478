#!/usr/bin/env bash
# Starts the licensing stand-in, activates a licence against it under Mono, and stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build examples/LicenseActivation/LicenseActivation.csproj -nologo -v q
dotnet build stubs/LicensingServer/LicensingServer.csproj -nologo -v q
mono stubs/LicensingServer/bin/Debug/net48/LicensingServer.exe 8091 & server=$!
trap 'kill $server' EXIT
sleep 1
mono examples/LicenseActivation/bin/Debug/net48/LicenseActivation.exe "$@"

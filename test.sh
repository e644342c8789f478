#!/usr/bin/env bash
# Builds the whole solution and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Enterprise.sln -nologo -v q
dotnet test tests/Enterprise.Tests.csproj --no-build -nologo

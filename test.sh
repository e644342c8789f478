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
ldap="$data/ldap"
mkdir -p "$ldap/db"
sed "s|@DIR@|$ldap|g" tests/ldap/slapd.conf > "$ldap/slapd.conf"
/usr/sbin/slapd -f "$ldap/slapd.conf" -h ldap://127.0.0.1:18389/ -d 0 > /tmp/kx-slapd.log 2>&1 & pids+=($!)
for _ in $(seq 50); do ldapsearch -x -H ldap://127.0.0.1:18389/ -b "" -s base >/dev/null 2>&1 && break; sleep 0.2; done
ldapadd -x -H ldap://127.0.0.1:18389/ -D cn=admin,dc=example,dc=org -w secret -f tests/ldap/entries.ldif > /dev/null

dotnet test tests/Enterprise.Tests.csproj --no-build -nologo

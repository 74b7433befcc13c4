#!/usr/bin/env bash
# Starts Galteno with the stand-ins it needs: builds, starts the cloud stand-in on
# 127.0.0.1:$GALTENO_CLOUD_PORT (5080), puts the netsh stand-in on PATH and runs the start program
# against the cloud stand-in. Extra arguments go to the start program (--cusid, --name, ...).
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
port=${GALTENO_CLOUD_PORT:-5080}
dotnet build "$root/tests/Galteno.Tests.csproj" -nologo -v q
dotnet build "$root/BRIVERIA.Galteno.CmdManager/start/Galteno.Start.csproj" -nologo -v q
Logging__LogLevel__Default=Warning dotnet "$root/stubs/RelayServer/bin/Debug/net10.0/RelayServer.dll" --urls "http://127.0.0.1:$port" &
cloud=$!
trap 'kill $cloud 2>/dev/null' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
export PATH="$root/stubs/netsh:$PATH" MONO_IOMAP=all
mono "$root/BRIVERIA.Galteno.CmdManager/start/bin/Debug/net48/Galteno.Start.exe" --server "http://127.0.0.1:$port/" "$@"

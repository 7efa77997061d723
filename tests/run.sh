#!/usr/bin/env bash
# Builds the program and the stand-ins, starts the stand-ins the tests use, runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/EvdeRex.Tests
# the auth stand-in; RightCheckTests start and stop it themselves
dotnet build stubs/authserver
# the relay (MDHub) and feed stand-in, started by hand (README); RelayTests play the relay themselves
dotnet build stubs/mdhub
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
# the SQL Server stand-in (DBShare), seeded afresh from its .sql files
dotnet build stubs/sqlserver
dotnet stubs/sqlserver/bin/Debug/net10.0/sqlserver.dll 14330 & pids+=($!)
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a dotnet test tests/EvdeRex.Tests --no-build

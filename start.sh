#!/usr/bin/env bash
# Builds the program, starts the stand-ins it needs and opens the main window.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/EvdeRex.csproj
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet build stubs/sqlserver
dotnet stubs/sqlserver/bin/Debug/net10.0/sqlserver.dll 14330 & pids+=($!)
dotnet build stubs/mdhub
dotnet stubs/mdhub/bin/Debug/net10.0/mdhub.dll relay stubs/mdhub/payloads.txt 127.0.0.1 9900 & pids+=($!)
dotnet build stubs/authserver
dotnet stubs/authserver/bin/Debug/net10.0/authserver.dll & pids+=($!)
cd src/bin/Debug/net48
run=(mono EvdeRex.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
MONO_IOMAP=all "${run[@]}"

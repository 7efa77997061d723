#!/usr/bin/env bash
# Builds the program, starts the stand-ins it needs and opens the main window.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/EvdeRex.csproj
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
cd src/bin/Debug/net48
run=(mono EvdeRex.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
MONO_IOMAP=all "${run[@]}"

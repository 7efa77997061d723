#!/usr/bin/env bash
# Builds the program and the stand-ins, starts the stand-ins the tests use, runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/EvdeRex.Tests
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
xvfb-run -a dotnet test tests/EvdeRex.Tests --no-build

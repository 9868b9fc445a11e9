#!/usr/bin/env bash
# Builds the whole solution and runs all tests (under Xvfb, as some programs make windows).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DormeRo.sln
xvfb-run -a dotnet test tests/DormeRo.Tests.csproj --no-build

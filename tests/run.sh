#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono and Xvfb. Exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ZentaTo.Tests/ZentaTo.Tests.csproj -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe | head -n 1)
cd tests/ZentaTo.Tests/bin/Debug/net48
timeout 1800 xvfb-run -a mono "$runner" ZentaTo.Tests.dll -noshadow

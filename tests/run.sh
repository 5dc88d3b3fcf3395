#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono inside a virtual display.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/CongGDBHYT_V2.Tests -c Release
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/CongGDBHYT_V2.Tests/bin/Release/net48/CongGDBHYT_V2.Tests.dll

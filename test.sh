#!/usr/bin/env bash
# Builds the app, the stand-in office server and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/OBNOTIA-Driver.Tests.csproj -nologo -v q
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/OBNOTIA-Driver.Tests.dll -noshadow

#!/usr/bin/env bash
# Builds everything (program, library, stubs, tests) and runs the tests under Mono.
# The window's tests need a display and the loopback broker: ./start.sh services starts both.
set -e
cd "$(dirname "$0")"
[ -n "${DISPLAY:-}" ] || export DISPLAY=:99
dotnet build Backend.slnx -v q --nologo
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Backend.Tests/bin/Debug/net48/Backend.Tests.dll -parallel none

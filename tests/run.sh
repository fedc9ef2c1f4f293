#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests under mono and Xvfb.
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs -nologo -v q
dotnet build tests -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a env LD_PRELOAD="$PWD/stubs/bin/Debug/net48/ptyfix.so" mono "$runner" tests/bin/Debug/net48/DrariLix.Tests.dll -verbose |
  awk '{ print; fflush() } /Total:/ { gsub(",", ""); print "xunit: " $3 - $5 - $7 - $9 " passed, " $5 + $7 " failed, " $9 " skipped" }'

#!/usr/bin/env bash
# Builds the program and the bench stand-in (stubs/), starts the stand-in, then the program in this
# folder; the stand-in is stopped when the program ends. Options go to the stand-in, e.g.
#   bash start.sh --model 5020A
set -e
cd "$(dirname "$0")"
dotnet build stubs -nologo -v q
dotnet build src -nologo -v q
coproc STUB { exec mono stubs/bin/Debug/net48/BenchStub.exe "$@"; }
read -r ready <&"${STUB[0]}"
trap 'kill $STUB_PID' EXIT
[ -n "$DISPLAY" ] || xvfb="xvfb-run -a"
MONO_IOMAP=all $xvfb env LD_PRELOAD="$PWD/stubs/bin/Debug/net48/ptyfix.so" mono src/bin/Debug/net48/DrariLix.exe

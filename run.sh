#!/usr/bin/env bash
# Builds the program and the modem-line shim of the controller stand-in, then either starts
# the program against the stand-in (./run.sh start [PORT]) or runs the tests (./run.sh test).
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -o bin/modemlines.so stubs/modemlines.c -ldl
shim="$PWD/bin/modemlines.so"
[ -n "$DISPLAY" ] || display="xvfb-run -a"
if [ "$1" = test ]; then
	dotnet build tests -nologo -v q
	HOME="$(mktemp -d)" LD_PRELOAD="$shim" $display mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" tests/bin/Debug/net48/DigiLightConf.Tests.dll -parallel none
else
	dotnet build src -nologo -v q
	python3 stubs/controller.py "${2:-/dev/ttyUSB0}" &
	trap "kill $!" EXIT
	sleep 1
	LD_PRELOAD="$shim" $display mono src/bin/Debug/net48/DigiLightConf.exe
fi

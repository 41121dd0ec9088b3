#!/bin/sh
# Builds jalvitor, starts the service stand-in on 127.0.0.1:5080 and runs the app under Mono,
# on $DISPLAY or, where there is none, under xvfb-run.
set -e
cd "$(dirname "$0")"
dotnet build jalvitor.slnx
dotnet stubs/api/bin/Debug/net10.0/ServiceStandIn.dll --urls http://127.0.0.1:5080 &
trap 'kill $!' EXIT
if [ -n "$DISPLAY" ]; then
    mono src/bin/Debug/net48/jalvitor.exe
else
    xvfb-run -a mono src/bin/Debug/net48/jalvitor.exe
fi

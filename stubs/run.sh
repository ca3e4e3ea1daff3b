#!/bin/bash
# Starts the service here: the hospital API stand-in in the background, a pseudo-terminal pair that
# stands in for the analyzer's serial line, then the console program from stubs/ so that
# stubs/appsettings.json applies. Type q to quit; the stand-ins stop with it.
set -e
cd "$(dirname "$0")"
mkdir -p data
command -v socat >/dev/null || { apt-get update && apt-get install -y socat; }
dotnet dev-certs https --trust || [ $? -eq 4 ]
dotnet build HospitalApi
dotnet build ../VitrosConsole
dotnet HospitalApi/bin/Debug/net10.0/HospitalApi.dll &
API_PID=$!
socat pty,raw,echo=0,link=data/analyzer pty,raw,echo=0,link=data/port &
SOCAT_PID=$!
trap 'kill $API_PID $SOCAT_PID' EXIT
while [ ! -e data/port ]; do sleep 0.1; done
dotnet ../VitrosConsole/bin/Debug/net10.0/VitrosConsole.dll

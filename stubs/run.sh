#!/bin/bash
# Starts the service here: the hospital API stand-in in the background, then the console program
# from stubs/ so that stubs/appsettings.json applies. Type q to quit; the stand-in stops with it.
set -e
cd "$(dirname "$0")"
mkdir -p data
dotnet dev-certs https --trust || [ $? -eq 4 ]
dotnet build HospitalApi
dotnet build ../002_VitrosConsole
dotnet HospitalApi/bin/Debug/net10.0/HospitalApi.dll &
API_PID=$!
trap 'kill $API_PID' EXIT
dotnet ../002_VitrosConsole/bin/Debug/net10.0/VitrosConsole.dll

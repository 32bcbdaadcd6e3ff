#!/usr/bin/env bash
# Starts the server stand-in on 127.0.0.1 and the app on the device host, pointed at it.
# Type "help" for the host's commands, "quit" to stop both.
set -euo pipefail
cd "$(dirname "$0")"
port=${OBVAFEN_PORT:-5080}
dotnet build ObvaFen.sln -v q -nologo >/dev/null
dotnet stubs/Server/bin/Debug/net10.0/ObvaFen.Server.dll --urls "http://127.0.0.1:$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 2
OBVAFEN_API_URL="http://127.0.0.1:$port/" dotnet stubs/Device/bin/Debug/net10.0/Device.dll --data "${OBVAFEN_DATA:-phone-data}"

#!/usr/bin/env bash
# Starts the service stand-in (stubs/Server) and the app together; the app then reads the host's
# commands from standard input. Usage: ./start.sh [winarchive:url=LINK | PATH_TO.appx]
set -e
root="$(cd "$(dirname "$0")" && pwd)"
port="${PORT:-5080}"
dotnet build "$root/src/WinArchive.csproj" -v q -nologo >&2
dotnet build "$root/stubs/Server/Server.csproj" -v q -nologo >&2
dotnet "$root/stubs/Server/bin/Debug/net10.0/Server.dll" --urls "http://127.0.0.1:$port" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
for i in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.1
done
# http://updates.example/ is reached through the stand-in, which answers proxy requests
HTTP_PROXY="http://127.0.0.1:$port" dotnet "$root/src/bin/Debug/net10.0/WinArchive.dll" "$@"

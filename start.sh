#!/usr/bin/env bash
# Starts the app: the web stand-in on a local port, then, once it listens, the host with GAME_WEB_URL pointing at it.
# Typed commands (or a piped file) go to the host; the web stand-in stops when the host ends.
# The app runs in the caller's folder (GAME_DATA_DIR defaults to ./data there).
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${GAME_WEB_PORT:-5080}
dotnet build "$here/stubs/web/Web.csproj" -v q -nologo >/dev/null
dotnet build "$here/host/Host.csproj" -v q -nologo >/dev/null
exec 3< <(exec dotnet "$here/stubs/web/bin/Debug/net10.0/Web.dll" --port "$port")
web=$!
trap 'kill $web 2>/dev/null' EXIT
read -r _ <&3
cat <&3 >/dev/null &
export GAME_WEB_URL=${GAME_WEB_URL:-http://127.0.0.1:$port}
export GAME_DATA_DIR=${GAME_DATA_DIR:-./data}
dotnet "$here/host/bin/Debug/net10.0/Host.dll"

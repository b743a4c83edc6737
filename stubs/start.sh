#!/usr/bin/env bash
# Starts ThiepGenerator the way a user would here: the stand-in card server (stubs/CardApi) on this
# machine, the program's ApiUrl setting pointed at it, stubs/bin (explorer.exe) on PATH.
# Usage: stubs/start.sh [latestVersion] [minimumVersion]   with DISPLAY set (an X server or Xvfb).
# The stand-in's console (this terminal) shows the e-mailed confirmation codes and the logs.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
app=$root/src/bin/Debug/net48/ThiepGenerator.exe
api=$root/stubs/CardApi/bin/Debug/net48/CardApi.exe
[ -f "$app" ] && [ -f "$api" ] || dotnet build "$root/tests/ThiepGenerator.Tests" -v q
url=http://127.0.0.1:${CARDAPI_PORT:-5080}/
mono "$api" "$url" "${1:-2.2}" "${2:-2.2}" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sed -i "s#<value>http[^<]*/</value>#<value>$url</value>#" "$app.config"
sleep 1
PATH="$root/stubs/bin:$PATH" mono "$app"

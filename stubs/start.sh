#!/usr/bin/env bash
# Builds, then starts the SQL Server stand-in and the web service stand-in on 127.0.0.1 and the
# manager pointed at them (its UrlApi setting set to the web stand-in). Connect with SQL
# Authentication to 127.0.0.1,14330 as sa / Secret#1. Closing the manager stops the stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ThinkHighlight.sln -v q -nologo
mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe --port 14330 --login sa --password 'Secret#1' --databases Documents,Archive --clr-enabled 1 &
sql=$!
mono stubs/WebService/bin/Debug/net48/WebServiceStandIn.exe 8085 8E57922D-2716-4C7E-9710-EA1A3117B0AB 2.0.0.0 &
web=$!
trap 'kill $sql $web' EXIT
manager=002_GarneLixThinkHighlightManager/bin/Debug/net48/GarneLix.ThinkHighlight.Manager.exe
sed -i 's#<value>https://api.garnelix.com/</value>#<value>http://127.0.0.1:8085/</value>#' "$manager.config"
if [ -n "${DISPLAY:-}" ]; then mono "$manager"; else xvfb-run -a mono "$manager"; fi

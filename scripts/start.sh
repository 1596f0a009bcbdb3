#!/usr/bin/env bash
# Starts TPEdit here with the given command line: cupsd with the default cups-pdf queue, Xvfb
# when there is no display, MONO_IOMAP=all for the program's backslash paths.
set -e
cd "$(dirname "$0")/.."
scripts/cups.sh
[ -f src/bin/Debug/net48/TPEdit.exe ] || dotnet build src/TPEdit.csproj -nologo -v q
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 1
fi
MONO_IOMAP=all exec mono src/bin/Debug/net48/TPEdit.exe "$@"

#!/usr/bin/env bash
# Builds TPEdit, the stand-ins and the tests, and runs the tests with xunit's console runner
# under mono in Xvfb. Printing needs cupsd with a default queue (scripts/cups.sh).
set -eo pipefail
cd "$(dirname "$0")/.."
scripts/cups.sh
dotnet build tests/TPEdit.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/TPEdit.Tests.dll -noshadow -xml tests/bin/result.xml || status=$?
python3 -c "import xml.etree.ElementTree as E; a=E.parse('tests/bin/result.xml').getroot().find('assembly'); print('%s passed, %s failed' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors'))))"
exit $status

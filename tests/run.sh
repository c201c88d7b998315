#!/usr/bin/env bash
# The test command: builds the solution, starts the stand-ins, runs the tests under Mono, stops the stand-ins.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build SYDALOR.sln -nologo -v q || exit 1
bash stubs/start.sh || { bash stubs/stop.sh; exit 1; }
dotnet test tests/SYDALOR.Tests.csproj --no-build -nologo 2>&1 | tee /tmp/sydalor-test.log
rc=${PIPESTATUS[0]}
bash stubs/stop.sh
# the plain closing line
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' /tmp/sydalor-test.log | tail -1
exit $rc

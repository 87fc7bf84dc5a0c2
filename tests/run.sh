#!/usr/bin/env bash
# Builds every part and the stubs, then runs the tests. Needs MariaDB running (see README) and a
# display for the taskbar tests (run it under xvfb-run -a).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build DMan.slnx -nologo -v q
cd tests/DMan.Tests/bin/Debug
set +e
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" DMan.Tests.dll -noshadow | tee xunit.out
code=${PIPESTATUS[0]}
# One plain closing line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' xunit.out |
  awk '{ printf "%d passed, %d failed\n", $1 - $2 - $3 - $4, $2 + $3 }'
exit "$code"

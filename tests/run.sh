#!/usr/bin/env bash
# Builds the library and its tests and runs every test under Mono, starting MariaDB when none runs.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/mariadb.sh
dotnet build tests -nologo -v q
MONO_IOMAP=all xvfb-run -n $((RANDOM + 100)) -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow

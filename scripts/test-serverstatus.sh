#!/usr/bin/env bash
# Builds the net48 status monitor (ServerStatus) and runs its tests with xunit's console runner
# under Mono and Xvfb (Debian packages).
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || [ ! -d /usr/lib/mono/4.5/Facades ]; then
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends mono-runtime mono-devel libmono-system-windows-forms4.0-cil \
    libmono-system-serviceprocess4.0-cil libmono-system-management4.0-cil xvfb xauth >/dev/null
fi
dotnet build tests/ServerStatus.Tests/ServerStatus.Tests.csproj -o artifacts/ServerStatus.Tests
XUNIT="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd artifacts/ServerStatus.Tests
out=$(MONO_IOMAP=all xvfb-run -a mono "$XUNIT" ServerStatus.Tests.dll -parallel none 2>&1) || { echo "$out"; exit 1; }
echo "$out"
echo "$out" | sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \3 \4/p' | tail -1 |
  awk '{ printf "ServerStatus: %d passed, %d failed\n", $1 - $2 - $3, $2 }'

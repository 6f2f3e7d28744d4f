#!/usr/bin/env bash
# Builds the library and the tests, installs the 32-bit runtime (scripts/mono32.sh) and runs the
# tests on it with xunit's 32-bit console runner.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
rc=0; bash scripts/mono32.sh || rc=$?
if [ "$rc" = 3 ]; then echo "tests not run"; exit 0; elif [ "$rc" != 0 ]; then exit "$rc"; fi
dotnet build -c Release -nologo -v q tests/GlyphWriter.Tests
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.x86.exe
out=$(mktemp)
rc=0
MONO_CONFIG="$root/.mono32/etc/mono/config" "$root/.mono32/usr/bin/mono-sgen" "$runner" \
  tests/GlyphWriter.Tests/bin/Release/net48/GlyphWriter.Tests.dll "$@" | tee "$out" || rc=$?
# the summary as a plain closing line
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/echo "tests: $((\1-\2-\3-\4)) passed, $((\2+\3)) failed, \4 skipped"/p' "$out" | sh
rm -f "$out"
exit "$rc"

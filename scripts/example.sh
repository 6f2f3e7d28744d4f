#!/usr/bin/env bash
# Builds the example and runs it on the 32-bit runtime: scripts/example.sh [FONT] [TEXT]
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
bash scripts/mono32.sh
dotnet build -c Release -nologo -v q example
text=$'AB\nab'
MONO_CONFIG="$root/.mono32/etc/mono/config" "$root/.mono32/usr/bin/mono-sgen" \
  example/bin/Release/net48/Example.exe "${1:-example/sample.rfnt}" "${2:-$text}"

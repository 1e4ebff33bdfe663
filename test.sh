#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests under Mono; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v mono-service >/dev/null || ! command -v socat >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-4.0-service socat
fi
gcc -shared -fPIC -o stubs/libptyserial.so stubs/ptyserial.c -ldl
dotnet build Tests/Tests.csproj -nologo -v q
registry=$(mktemp -d)
mkdir -p "$registry/LocalMachine/software"
set +e
MONO_REGISTRY_PATH=$registry LD_PRELOAD=$PWD/stubs/libptyserial.so \
  mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe Tests/bin/Debug/net48/Tests.dll > test.log 2>&1
status=$?
cat test.log
set -e
total=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' test.log | tail -1)
read -r all errors failed skipped <<<"${total:-0 1 0 0}"
echo "$((all - failed - skipped)) passed, $((failed + errors)) failed"
exit "$status"

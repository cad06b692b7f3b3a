#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono (Xvfb when there is no display).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || ! command -v gcc >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb gcc >/dev/null
fi
dotnet build tests/App.Tests.csproj -nologo -v q
# The audio device stand-in, loaded by Mono in winmm.dll's place from beside the assemblies.
gcc -shared -fPIC -O2 -o tests/bin/Debug/net48/libwinmm.so stubs/winmm/winmm.c -lpthread
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -nolisten tcp >/dev/null 2>&1 & xvfb=$!
  trap 'kill $xvfb 2>/dev/null || true' EXIT
  export DISPLAY=:99
fi
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472)/xunit.console.exe
mono "$runner" tests/bin/Debug/net48/App.Tests.dll -noshadow

#!/usr/bin/env bash
# Builds and starts the program under Mono (Xvfb when there is no display).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || ! command -v gcc >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb gcc >/dev/null
fi
dotnet build App.csproj -nologo -v q
# The audio device stand-in, loaded by Mono in winmm.dll's place from beside the program.
gcc -shared -fPIC -O2 -o bin/Debug/net48/libwinmm.so stubs/winmm/winmm.c -lpthread
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :98 -nolisten tcp >/dev/null 2>&1 & xvfb=$!
  trap 'kill $xvfb 2>/dev/null || true' EXIT
  export DISPLAY=:98
fi
exec mono bin/Debug/net48/App.exe "$@"

#!/usr/bin/env bash
# Builds the Win32 stand-ins, both programs, the publisher stand-in and the tests into out/,
# starts the update server, then runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
for name in user32 dwmapi kernel32; do gcc -shared -fPIC -O2 -Wall -o stubs/win32/lib$name.so stubs/win32/$name.c; done
dotnet build tests -c Release
stubs/update-server/start /srv/updates.example
# The tests' own folders go under one temporary folder, removed at the end.
export TMPDIR=$(mktemp -d)
trap 'rm -rf "$TMPDIR"' EXIT
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a -s "-screen 0 1280x2000x24" env LD_LIBRARY_PATH="$PWD/stubs/win32" LD_PRELOAD=libkernel32.so \
    mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" out/GarveDor.Tests.dll -parallel none -noshadow "$@"

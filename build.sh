#!/usr/bin/env bash
# Builds every part into bin/ (the Windows API stand-in with gcc, the rest with dotnet).
# "./build.sh test" builds, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libelrozo-win32.so stubs/win32/win32.c -lX11
dotnet build ElroZo.sln -nologo -v minimal
if [ "${1:-}" = "test" ]; then
    dotnet test tests/ElroZo.Tests/ElroZo.Tests.csproj --no-build -nologo -v minimal --logger "console;verbosity=normal"
fi

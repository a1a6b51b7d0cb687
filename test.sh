#!/usr/bin/env bash
# Builds the stand-in Win32 libraries, the library and its tests, and runs the tests under mono
# on the stand-in desktop (stubs/desktop.sh). Arguments go to the xunit console runner.
set -eu
cd "$(dirname "$0")"
make -s -C stubs/win32
dotnet build tests/Evritra.Voice.ActionEngine.Tests -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
stubs/desktop.sh timeout 1500 mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/Evritra.Voice.ActionEngine.Tests/bin/Debug/net48/Evritra.Voice.ActionEngine.Tests.dll -noappdomain "$@"

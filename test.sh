#!/usr/bin/env bash
# 构建服务、测试和 stubs/ 中的替身，然后在 Mono 下运行测试.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/tests.csproj
dotnet build stubs/backend/backend.csproj
gcc -shared -fPIC -o bin/kernel32.so stubs/kernel32.c
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
LD_PRELOAD="$PWD/bin/kernel32.so" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/tests.dll

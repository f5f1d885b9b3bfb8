#!/usr/bin/env bash
# Builds everything into bin/ and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build Agent.slnx
cd bin
MONO_IOMAP=all mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe Tests.dll -noshadow

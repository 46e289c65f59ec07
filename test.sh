#!/usr/bin/env bash
# Builds ObveTro.exe, the Windows stand-in and the tests, then runs every test under Xvfb with a
# HOME of its own, so the tests' registry (~/.mono/registry) and notes folder are not the user's.
set -e
cd "$(dirname "$0")"
dotnet build tests/ObveTro.Tests/ObveTro.Tests.csproj
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export HOME=$(mktemp -d) MONO_IOMAP=all
xvfb-run -a mono "$runner" tests/ObveTro.Tests/bin/ObveTro.Tests.dll -parallel none -noshadow "$@"

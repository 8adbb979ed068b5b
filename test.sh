#!/usr/bin/env bash
# Builds every project of Security.sln (and the updater role of the download helper), runs every
# .NET test project, then the download helper's net48 tests under mono.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Security.sln -nologo -v q
dotnet build Lanlemex.DownloadHelper/Lanlemex.DownloadHelper.csproj -nologo -v q -p:LanlemexRole=updater
dotnet test Security.sln --no-build -nologo -v q

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
# The helper keeps its state under the user's local data folder; the tests get a folder of their own.
XDG_DATA_HOME=$(mktemp -d) mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Lanlemex.DownloadHelper.Tests/bin/Debug/net48/Lanlemex.DownloadHelper.Tests.dll

#!/usr/bin/env bash
# Builds every project of Security.sln and runs every test project.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Security.sln -nologo -v q
dotnet test Security.sln --no-build -nologo -v q

#!/usr/bin/env bash
# Builds everything, then runs every test assembly under Mono and Xvfb; a failed test fails the script.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build CADCJ.slnx -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
for t in tests/Smart.CustomComponents.Tests tests/MyApp.Tests; do
  name=$(basename "$t")
  timeout 900 xvfb-run -a mono "$runner" "$t/bin/Debug/net48/$name.dll" -parallel none
done

#!/usr/bin/env bash
# Builds every part and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Lanrelin.RemoteAgent.slnx
dotnet test --no-build tests/LanrelinRemoteAgent.Tests
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a -s "-screen 0 1280x800x24 -noreset" mono "$runner" tests/LanrelinRemoteAgentTray.Tests/bin/Debug/net48/LanrelinRemoteAgentTray.Tests.dll

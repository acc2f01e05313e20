#!/usr/bin/env bash
# Builds every part and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Lanrelin.RemoteAgent.slnx
dotnet test --no-build tests/LanrelinRemoteAgent.Tests

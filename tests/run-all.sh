#!/usr/bin/env bash
# The one command that builds everything and runs every test (see README).
set -euo pipefail
cd "$(dirname "$0")/.."
xvfb-run -a dotnet test Dorrarel.sln

#!/usr/bin/env bash
# The one command that builds everything and runs every test (see README): it starts the local
# servers the tests use (FTP/FTPS, SFTP, MariaDB, PostgreSQL on 127.0.0.1; needs root), then runs
# the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
for server in ftp sftp mariadb postgresql; do
  bash "tests/servers/$server.sh"
done
xvfb-run -a dotnet test Dorrarel.sln

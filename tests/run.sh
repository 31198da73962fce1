#!/usr/bin/env bash
# Installs and starts what the tests need (MariaDB with the licence schema), builds, and runs the tests.
# Run as root on Debian: it installs packages and starts the database server.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    service mariadb start
fi

# The database, its tables and the user that the tests' connection string names.
mariadb < src/database_schema.sql
mariadb -e "CREATE USER IF NOT EXISTS 'app_tool_organizer'@'localhost' IDENTIFIED BY 'organizer_test';
            GRANT ALL PRIVILEGES ON app_tool_organizer.* TO 'app_tool_organizer'@'localhost';"

dotnet test tests/ixmevel.Tests.csproj

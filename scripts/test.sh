#!/usr/bin/env bash
# Builds the program and runs its tests against MariaDB (installed and started when needed).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
dotnet test tests/ALDENO.Tests --logger "console;verbosity=normal" "$@"

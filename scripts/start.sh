#!/usr/bin/env bash
# Starts the program: MariaDB, the Telegram Bot API stand-in on 127.0.0.1:8081, then the bot.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
dotnet build stubs/TelegramBotApi -v q -nologo
dotnet build src -v q -nologo
dotnet run --no-build --project stubs/TelegramBotApi -- --urls http://127.0.0.1:8081 &
STUB=$!
trap 'kill $STUB 2>/dev/null || true' EXIT
cd src
dotnet run --no-build

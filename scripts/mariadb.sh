#!/usr/bin/env bash
# Installs Debian's MariaDB server when it is missing, starts it, and creates the database and
# user that src/appsettings.json names (aldeno/aldeno on 127.0.0.1:3306); the user may also create
# the tests' own databases (aldeno_tests_*).
set -euo pipefail

if ! command -v mariadbd >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld 2>/dev/null || true
    (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for _ in $(seq 1 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
fi

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS aldeno CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER IF NOT EXISTS 'aldeno'@'localhost' IDENTIFIED BY 'aldeno';
CREATE USER IF NOT EXISTS 'aldeno'@'127.0.0.1' IDENTIFIED BY 'aldeno';
GRANT ALL PRIVILEGES ON aldeno.* TO 'aldeno'@'localhost', 'aldeno'@'127.0.0.1';
GRANT ALL PRIVILEGES ON `aldeno\_tests%`.* TO 'aldeno'@'localhost', 'aldeno'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL

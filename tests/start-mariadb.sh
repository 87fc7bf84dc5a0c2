#!/usr/bin/env bash
# Starts Debian's MariaDB if it is not running and creates the login the service and tests use
# (Updater / dman, settings.ini's [Database] section) and the "flow" database with the schema.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! mysqladmin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null || { mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld && (mysqld_safe >/dev/null 2>&1 &); }
  for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE USER IF NOT EXISTS 'Updater'@'localhost' IDENTIFIED BY 'dman';
          CREATE USER IF NOT EXISTS 'Updater'@'127.0.0.1' IDENTIFIED BY 'dman';
          GRANT ALL ON *.* TO 'Updater'@'localhost'; GRANT ALL ON *.* TO 'Updater'@'127.0.0.1';
          CREATE DATABASE IF NOT EXISTS flow;"
mysql flow < D2Service/schema.sql

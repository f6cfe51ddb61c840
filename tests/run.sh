#!/usr/bin/env bash
# Builds everything and runs every test: starts a throwaway MariaDB on 127.0.0.1:3306 from a
# temporary data folder (user alratix, password alratix) and Xvfb for the WinForms parts.
set -eu
cd "$(dirname "$0")/.."
tmp=$(mktemp -d)
trap 'kill "$(cat "$tmp/pid" 2>/dev/null)" 2>/dev/null; sleep 1; rm -rf "$tmp"' EXIT
me=$(id -un)
mariadb-install-db --no-defaults --user="$me" --datadir="$tmp/db" >/dev/null
mariadbd --no-defaults --user="$me" --datadir="$tmp/db" --socket="$tmp/sock" --pid-file="$tmp/pid" \
  --bind-address=127.0.0.1 --port=3306 --skip-name-resolve >"$tmp/log" 2>&1 &
for i in $(seq 60); do
  mariadb-admin --no-defaults --socket="$tmp/sock" -uroot ping >/dev/null 2>&1 && break
  sleep 0.5
done
mariadb --no-defaults --socket="$tmp/sock" -uroot -e \
  "CREATE USER 'alratix'@'127.0.0.1' IDENTIFIED BY 'alratix'; GRANT ALL ON *.* TO 'alratix'@'127.0.0.1';"
export ALRATIX_TEST_DB="${ALRATIX_TEST_DB:-server=127.0.0.1;uid=alratix;password=alratix}"
xvfb-run -a dotnet test AlraTix.sln

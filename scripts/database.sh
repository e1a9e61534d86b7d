#!/usr/bin/env bash
# Installs PostgreSQL from Debian's packages where it is missing, starts it, and creates the queue's
# database (role and database mes, password mes, as src/appsettings.json names them) with its schema.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi

version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep "^$version main" >/dev/null || pg_createcluster "$version" main
if ! pg_lsclusters -h | grep "^$version main .* online" >/dev/null; then
  # A socket lock left by a server that no longer runs stops the start when its PID has been reused or
  # is a killed server not yet reaped; as pg_ctlcluster does, a server runs when its command line names postgres.
  for lock in /var/run/postgresql/.s.PGSQL.*.lock; do
    grep -qa postgres "/proc/$(head -n 1 "$lock" 2>/dev/null)/cmdline" 2>/dev/null || rm -f "$lock"
  done
  pg_ctlcluster "$version" main start
fi

sql() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtAc "$1"; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'mes'")" = 1 ] || sql "CREATE ROLE mes LOGIN PASSWORD 'mes'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'mes'")" = 1 ] || sql "CREATE DATABASE mes OWNER mes"

PGPASSWORD=mes PGOPTIONS="-c client_min_messages=warning" psql -h 127.0.0.1 -U mes -d mes -v ON_ERROR_STOP=1 -q -f src/EmailQueue.sql

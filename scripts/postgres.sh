#!/usr/bin/env bash
# Installs PostgreSQL 15 from Debian when absent, starts it, and makes the role "licensing"
# (password "licensing") with the databases named as arguments (default: licensing).
set -euo pipefail
if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15 postgresql-contrib
fi
pg_lsclusters -h | grep -q '^15 main' || pg_createcluster 15 main
pg_ctlcluster 15 main start 2>/dev/null || true
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
pg_isready -h 127.0.0.1

as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -tAc \"$1\""; }
[ "$(as_postgres "SELECT 1 FROM pg_roles WHERE rolname = 'licensing'")" = 1 ] \
  || as_postgres "CREATE ROLE licensing LOGIN PASSWORD 'licensing'"
for db in "${@:-licensing}"; do
  [ "$(as_postgres "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] \
    || as_postgres "CREATE DATABASE $db OWNER licensing"
done

#!/bin/sh
# Starts the local PostgreSQL 15 cluster, creates the role and database "pds" (password "pds") if
# they are missing and applies db/schema.sql. Run as root; README and .ci/run call it.
set -e
DIR=$(cd "$(dirname "$0")" && pwd)

pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start

for i in $(seq 1 30); do
    su postgres -c "psql -qAtc 'SELECT 1'" >/dev/null 2>&1 && break
    sleep 1
done

if [ "$(su postgres -c "psql -qAtc \"SELECT 1 FROM pg_roles WHERE rolname = 'pds'\"")" != "1" ]; then
    su postgres -c "psql -qc \"CREATE ROLE pds LOGIN PASSWORD 'pds'\""
fi
if [ "$(su postgres -c "psql -qAtc \"SELECT 1 FROM pg_database WHERE datname = 'pds'\"")" != "1" ]; then
    su postgres -c "createdb -O pds pds"
fi

PGPASSWORD=pds PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U pds -d pds -f "$DIR/schema.sql"
echo "database pds ready"

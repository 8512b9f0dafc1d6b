#!/bin/sh
# Loads the host-side seed (users, patients) into the local database "pds" made by db/setup.sh.
PGPASSWORD=pds psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U pds -d pds -f "$(dirname "$0")/seed.sql"

#!/bin/sh
# Loads the CHIFA stand-in on the local PostgreSQL (Debian's package), as root: starts the
# cluster, creates role pharm (password chifa-demo) and database CHIFA_OFFICINE, loads
# schema.sql and seed.sql, and links /CHIFA_OFFICINE to the CONFIG.xml and pg_hba.conf here.
set -eu
ici=$(cd "$(dirname "$0")" && pwd)
pg_lsclusters -h | while read -r version nom reste; do pg_ctlcluster "$version" "$nom" start || true; done
psql_() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q "$@"; }
psql_ -c 'drop database if exists "CHIFA_OFFICINE"' -c 'drop role if exists pharm' \
      -c "create role pharm login password 'chifa-demo'" -c 'create database "CHIFA_OFFICINE" owner pharm'
cat "$ici/schema.sql" "$ici/seed.sql" | PGPASSWORD=chifa-demo \
    psql -v ON_ERROR_STOP=1 -q -h localhost -U pharm -d CHIFA_OFFICINE
ln -sfn "$ici/CHIFA_OFFICINE" /CHIFA_OFFICINE

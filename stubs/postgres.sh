#!/usr/bin/env bash
# Starts Debian's PostgreSQL (cluster 15/main), which does the database work behind the Oracle and
# SQL Server stand-ins, and creates what the programs use there. Running it again changes nothing.
set -euo pipefail
if ! pg_lsclusters -h 2>/dev/null | grep -q '^15 \+main '; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15
fi
pg_lsclusters -h | grep -q '^15 \+main .*online' || pg_ctlcluster 15 main start
as_postgres() { PGOPTIONS='-c client_min_messages=warning' runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q "$@"; }

as_postgres <<'SQL'
SELECT 'CREATE ROLE ora LOGIN PASSWORD ''ora''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'ora') \gexec
SELECT 'CREATE DATABASE orcl OWNER ora' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'orcl') \gexec
SELECT 'CREATE ROLE mssql LOGIN PASSWORD ''mssql''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'mssql') \gexec
SELECT 'CREATE DATABASE fueltankers OWNER mssql' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'fueltankers') \gexec
SQL

# Oracle side
as_postgres -d orcl <<'SQL'
SET ROLE ora;
CREATE TABLE IF NOT EXISTS FUEL_TANKERS_DATA (MESSAGE_TIME timestamp, VEHICLE_ID integer,
    LATITUDE double precision, LONGITUDE double precision, SPEED double precision, FUEL_FILL double precision);
SQL

# SQL Server side: one start row for each default vehicle
as_postgres -d fueltankers <<'SQL'
SET ROLE mssql;
CREATE TABLE IF NOT EXISTS FuelTankersData (MESSAGE_TIME timestamp, VEHID integer,
    LATITUDE double precision, LONGITUDE double precision, SPEED double precision, FUEL double precision);
INSERT INTO FuelTankersData (MESSAGE_TIME, VEHID, LATITUDE, LONGITUDE, SPEED, FUEL)
SELECT date_trunc('second', localtimestamp), VEHID, 0, 0, 0, 0 FROM (VALUES (102), (132), (142)) AS start_rows (VEHID)
WHERE NOT EXISTS (SELECT FROM FuelTankersData f WHERE f.VEHID = start_rows.VEHID);
SQL

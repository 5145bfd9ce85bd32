#!/bin/sh
# Stand-in host for SQL Server: starts PostgreSQL on 127.0.0.1, creates the role and database the
# settings name (DatabaseUser / DatabasePassword; database "backend", or DB_NAME) and loads the schema.
set -e
ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
DB_USER="${DB_USER:-backend}"
DB_PASSWORD="${DB_PASSWORD:-backend}"
DB_NAME="${DB_NAME:-backend}"
if ! command -v pg_lsclusters >/dev/null 2>&1; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
CLUSTER="$(pg_lsclusters -h | head -n 1)"
if [ -z "$CLUSTER" ]; then
	VERSION="$(ls /usr/lib/postgresql | sort -n | tail -n 1)"
	pg_createcluster "$VERSION" main
	CLUSTER="$(pg_lsclusters -h | head -n 1)"
fi
set -- $CLUSTER
if [ "$4" != "online" ]; then
	pg_ctlcluster "$1" "$2" start -- -o "-c listen_addresses=127.0.0.1"
fi
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
if [ -z "$(psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname = '$DB_USER'\"")" ]; then
	psql_admin "-c \"CREATE ROLE $DB_USER LOGIN PASSWORD '$DB_PASSWORD'\""
fi
if [ -z "$(psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname = '$DB_NAME'\"")" ]; then
	psql_admin "-c \"CREATE DATABASE $DB_NAME OWNER $DB_USER\""
fi
PGOPTIONS="-c client_min_messages=warning" PGPASSWORD="$DB_PASSWORD" psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U "$DB_USER" -d "$DB_NAME" -f "$ROOT/src/Database/Schema.sql"

#!/usr/bin/env bash
# Stand-in for the installer's payload. Usage: make-appdir.sh DIR
# Lays into DIR what the installer copies before its deferred actions: pgsql/bin (the stand-ins
# beside this script) and data.zip holding data/ at its root, a new PostgreSQL cluster on port 5433
# (the socket alone) with database opero21, whose public.databasehistory holds version 3.4.78.
# The upgrade scripts, DIR/DatabasePostgreSQL/..., are the user's to add.
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

mkdir -p "$dir/pgsql"
cp -r "$here/pgsql/bin" "$dir/pgsql/"

as_postgres() {
    if [ "$(id -u)" -eq 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
if [ "$(id -u)" -eq 0 ]; then
    chown postgres: "$work"
    install -d -o postgres -g postgres /var/run/postgresql
fi
cd "$work"
as_postgres "$pgbin/initdb" -U postgres -A trust -E UTF-8 -D "$work/data" > /dev/null
printf "port = 5433\nlisten_addresses = ''\nlogging_collector = on\n" >> "$work/data/postgresql.conf"
as_postgres "$pgbin/pg_ctl" start -D "$work/data" -w -s -l "$work/start.log"
as_postgres "$pgbin/psql" -p 5433 -d postgres -q -c "CREATE DATABASE opero21"
as_postgres "$pgbin/psql" -p 5433 -d opero21 -q \
    -c "CREATE TABLE public.databasehistory (id serial PRIMARY KEY, version text)" \
    -c "INSERT INTO public.databasehistory (version) VALUES ('3.4.78')"
as_postgres "$pgbin/pg_ctl" stop -D "$work/data" -w -s
rm -f "$dir/data.zip"
zip -qr "$dir/data.zip" data

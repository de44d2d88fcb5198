#!/usr/bin/env bash
# Stand-in for the store's Gestores ERP database server: the real PostgreSQL from Debian on
# 127.0.0.1:5432 with role garrobex/garrobex (CREATEDB), database gestores re-created from
# schema.sql + seed.sql on each run, and the MonitorFiscal support database dropped so
# MivaNia.Api re-creates it. Idempotent; run as root (or with sudo).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port=5432

as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }

if ! command -v pg_ctlcluster >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  if ! apt-cache show postgresql >/dev/null 2>&1; then as_root apt-get update -qq; fi
  as_root apt-get install -y -qq postgresql >/dev/null
fi

# The cluster on port 5432, created when there is none.
cluster="$(pg_lsclusters -h | awk -v p="$port" '$3 == p { print $1 " " $2; exit }')"
if [ -z "$cluster" ]; then
  ver="$(ls /usr/lib/postgresql | sort -V | tail -n1)"
  as_root pg_createcluster -p "$port" "$ver" gestores >/dev/null
  cluster="$ver gestores"
fi
read -r ver name <<<"$cluster"
conf="/etc/postgresql/$ver/$name"

# Password login over TCP on 127.0.0.1.
if ! grep -Eq '^[[:space:]]*host[[:space:]]+all[[:space:]]+all[[:space:]]+127\.0\.0\.1/32[[:space:]]+(scram-sha-256|md5)' "$conf/pg_hba.conf"; then
  as_root sed -i '1i host all all 127.0.0.1/32 scram-sha-256' "$conf/pg_hba.conf"
  reload=1
fi
# The default listen_addresses (commented out) is 'localhost'; only a setting that leaves out loopback is changed.
if grep -Eq '^[[:space:]]*listen_addresses' "$conf/postgresql.conf" &&
   ! grep -Eq "^[[:space:]]*listen_addresses[[:space:]]*=[[:space:]]*'[^']*(localhost|127\.0\.0\.1|\*)" "$conf/postgresql.conf"; then
  as_root sed -i "s/^[[:space:]]*listen_addresses.*/listen_addresses = 'localhost'/" "$conf/postgresql.conf"
  reload=restart
fi

as_root install -d -o postgres -g postgres -m 2775 /var/run/postgresql
if pg_lsclusters -h | awk -v v="$ver" -v n="$name" '$1 == v && $2 == n && $4 == "online" { f = 1 } END { exit !f }'; then
  case "${reload:-}" in
    restart) as_root pg_ctlcluster --skip-systemctl-redirect "$ver" "$name" restart ;;
    1) as_root pg_ctlcluster --skip-systemctl-redirect "$ver" "$name" reload ;;
  esac
else
  as_root pg_ctlcluster --skip-systemctl-redirect "$ver" "$name" start
fi

as_pg psql -q -X -v ON_ERROR_STOP=1 -p "$port" -d postgres <<'SQL'
set client_min_messages = warning;
do $$
begin
  if not exists (select 1 from pg_roles where rolname = 'garrobex') then
    create role garrobex login createdb password 'garrobex';
  else
    alter role garrobex login createdb password 'garrobex';
  end if;
end $$;
drop database if exists gestores with (force);
drop database if exists "MonitorFiscal" with (force);
create database gestores owner garrobex encoding 'UTF8' template template0 lc_collate 'C' lc_ctype 'C';
SQL

export PGPASSWORD=garrobex PGCLIENTENCODING=UTF8
for f in schema.sql seed.sql; do
  PGOPTIONS="-c client_min_messages=warning" psql -q -X -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -U garrobex -d gestores -f "$here/$f" >/dev/null
done
echo "Gestores stand-in ready: postgresql://garrobex@127.0.0.1:$port/gestores"

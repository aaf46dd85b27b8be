#!/bin/bash
# Stand-in for SQL Server: starts the PostgreSQL 15 cluster behind the TDS stand-in and creates its login role.
# Idempotent; run as root. Listens on 127.0.0.1:5432; role xstream/xstream with CREATEDB.
set -e
VER=15
if ! command -v pg_ctlcluster >/dev/null; then
    echo "postgresql is not installed (apt-get install -y postgresql)" >&2
    exit 1
fi
if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$VER main"; then
    pg_createcluster "$VER" main -p 5432 -- --auth-local=peer --auth-host=scram-sha-256
fi
CONF=/etc/postgresql/$VER/main/postgresql.conf
sed -i "s/^#\?listen_addresses.*/listen_addresses = '127.0.0.1'/; s/^#\?port = .*/port = 5432/" "$CONF"
if ! pg_lsclusters -h | awk -v v="$VER" '$1==v && $2=="main" {print $4}' | grep -q online; then
    pg_ctlcluster "$VER" main start
fi
for i in $(seq 1 30); do
    pg_isready -h 127.0.0.1 -p 5432 -q && break
    sleep 1
done
su postgres -c "psql -p 5432 -tAc \"SELECT 1 FROM pg_roles WHERE rolname='xstream'\"" | grep -q 1 \
    || su postgres -c "psql -p 5432 -c \"CREATE ROLE xstream LOGIN PASSWORD 'xstream' CREATEDB\""
su postgres -c "psql -p 5432 -c \"ALTER ROLE xstream LOGIN PASSWORD 'xstream' CREATEDB\"" >/dev/null
echo "PostgreSQL $VER ready on 127.0.0.1:5432 (role xstream)"

#!/usr/bin/env bash
# Compila todo y corre las pruebas contra el PostgreSQL 15 de esta máquina (lo instala y lo arranca si falta).
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15
fi
pg_lsclusters -h | grep -q '^15 \+main' || pg_createcluster 15 main
pg_lsclusters -h | grep -q '^15 \+main .*online' || pg_ctlcluster 15 main start
runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'"
dotnet build examples/Ejemplo.csproj
dotnet test tests/Tests.csproj

#!/usr/bin/env bash
# Common set-up of verifier.sh and exemple.sh: PostgreSQL (installed and started when needed), a fresh
# database loaded with norteRo's schema, the build, and the Avomark stand-in server on 127.0.0.1.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")"
export NORTE_BASE="${NORTE_BASE:-norte}"
export REP_BDD="${REP_BDD:-Host=127.0.0.1;Username=postgres;Password=postgres;Database=$NORTE_BASE}"
export AVOMARK_PORT="${AVOMARK_PORT:-5080}"
export AVOMARK_HOST="${AVOMARK_HOST:-http://127.0.0.1:$AVOMARK_PORT}"
export REP_CONFPATH="${REP_CONFPATH:-$(mktemp -d)/}"

if [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version *main" || pg_createcluster "$version" main
read -r port donnees < <(pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" { print $3, $6 }')
if ! pg_isready -q -h /var/run/postgresql -p "$port"; then
  # No server answers: lock files left by a stopped server would block the start if their PID now belongs to another process.
  rm -f "/var/run/postgresql/.s.PGSQL.$port.lock" "$donnees/postmaster.pid"
  pg_ctlcluster "$version" main start
fi
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "dropdb --if-exists $NORTE_BASE && createdb $NORTE_BASE"
su postgres -c "psql -q -v ON_ERROR_STOP=1 -d $NORTE_BASE" < norteRo/sql/schema.sql

dotnet build norteRo.slnx -v q -nologo
dotnet stubs/AvomarkServeur/bin/Debug/net10.0/AvomarkServeur.dll > /dev/null &
serveur=$!
trap 'kill $serveur 2>/dev/null || true' EXIT
for _ in $(seq 60); do
  curl -sf "$AVOMARK_HOST/api/v1/tools/ping" > /dev/null && break
  sleep 0.5
done

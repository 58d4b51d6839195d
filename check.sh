#!/usr/bin/env bash
# Installs what is missing (Debian's packages), starts the local PostgreSQL with the role and
# databases the tests use, builds DxbClient and runs its tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

missing=""
for package in mono-complete unixodbc odbc-postgresql postgresql; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAq "$@"; }
[ "$(psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'dxb'")" = 1 ] ||
    psql_admin -c "CREATE ROLE dxb LOGIN PASSWORD 'dxb'"
for database in dxb dxb2; do
    [ "$(psql_admin -c "SELECT 1 FROM pg_database WHERE datname = '$database'")" = 1 ] ||
        psql_admin -c "CREATE DATABASE $database OWNER dxb"
done

# The SQL Server stand-in (stubs/tds_sqlite.py) on a free port, stopped when this script ends.
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
stand_in_dir=$(mktemp -d)
python3 stubs/tds_sqlite.py "$port" "$stand_in_dir/dxb.db" &
stand_in=$!
trap 'kill "$stand_in"; rm -rf "$stand_in_dir"' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
export DXB_TDS_PORT=$port

# The connection folder is "<current dir>\ConnSerializeFiles"; Mono reads the backslash as a
# separator only with MONO_IOMAP.
export MONO_IOMAP=all
dotnet build example/DxbExample.csproj
status=0
dotnet test tests/DxbClient.Tests.csproj 2>&1 | tee /tmp/dxbclient-test.log || status=$?
summary=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' /tmp/dxbclient-test.log | tail -n 1)
passed=$(echo "$summary" | sed -E 's/.*Passed: +([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$status"

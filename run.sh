#!/usr/bin/env bash
# ./run.sh test  : installs and starts PostgreSQL when needed, builds, starts the stand-in and runs the tests.
# ./run.sh start : the same set-up, then starts the API on http://127.0.0.1:5080 (Ctrl-C stops both).
set -euo pipefail
cd "$(dirname "$0")"

# Settings of a local run: every outside system is the stand-in in stubs/ on 127.0.0.1:5081.
export TrapStatuses="${TrapStatuses:-7,8}"
export MinimumAmount="${MinimumAmount:-500}"
export EnableMysql="${EnableMysql:-false}"
export EnablePostgreSQL="${EnablePostgreSQL:-true}"
export ExtendedServicesURL="${ExtendedServicesURL:-http://127.0.0.1:5081}"
export LookupsURL="${LookupsURL:-http://127.0.0.1:5081}"
export HistoriesURL="${HistoriesURL:-http://127.0.0.1:5081}"
export MerchantsURL="${MerchantsURL:-http://127.0.0.1:5081}"

database() {
    if ! command -v pg_ctlcluster >/dev/null || [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
    fi
    [ -d /etc/postgresql/15/main ] || pg_createcluster 15 main >/dev/null
    for _ in $(seq 1 30); do
        pg_isready -q && break
        # a server that was killed leaves lock files behind, and the PID they name may now be another process's
        pgrep -u postgres -x postgres >/dev/null ||
            rm -f /var/lib/postgresql/15/main/postmaster.pid /var/run/postgresql/.s.PGSQL.5432.lock
        pg_ctlcluster 15 main start || sleep 1
    done
    su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='commission'\"" | grep -q 1 ||
        su postgres -c "psql -qc \"CREATE ROLE commission LOGIN PASSWORD 'commission'\""
    su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='$1'\"" | grep -q 1 ||
        su postgres -c "createdb -O commission $1"
}

stub() {
    dotnet build stubs/Stubs.csproj -v q -nologo >/dev/null
    dotnet stubs/bin/Debug/net10.0/Stubs.dll --urls http://127.0.0.1:5081 >stubs.log 2>&1 &
    STUB=$!
    trap 'kill $STUB 2>/dev/null || true' EXIT
    for _ in $(seq 1 50); do curl -sf http://127.0.0.1:5081/Lookups/Regions >/dev/null && return; sleep 0.2; done
    echo "the stand-in did not start, see stubs.log" >&2; exit 1
}

case "${1:-}" in
    test)
        database commission_test
        stub
        export ConnectionStrings__Commission="Host=127.0.0.1;Port=5432;Database=commission_test;Username=commission;Password=commission"
        dotnet test tests/CommissionApi.Tests.csproj --logger "console;verbosity=normal"
        ;;
    start)
        database commission
        stub
        dotnet run --project EVBERO.CommissionEngine.BackendAPIs.ServiceHost -- --urls http://127.0.0.1:5080
        ;;
    *) sed -n '2,3p' "$0"; exit 2 ;;
esac

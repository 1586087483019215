#!/usr/bin/env bash
# ks.sh test  : builds everything, starts the SQL Server stand-in on a fresh folder, runs all tests.
# ks.sh start : builds, starts the SQL Server stand-in (db/create.sql, main.sql, tenant.sql and the
#               example tenant E1001 loaded
#               into a fresh data/sql) and then the program; Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
SQLPORT=14330
SQLSERVER=stubs/SqlServer/bin/Release/net10.0/SqlServer.dll

build() {
  dotnet build stubs/SqlServer/SqlServer.csproj -c Release -nologo -v q -clp:ErrorsOnly
  dotnet build tests/BLL.Tests.csproj -nologo -v q -clp:ErrorsOnly
}

# sqlserver DATA-FOLDER SCRIPT... : starts the stand-in and waits until it answers
sqlserver() {
  local data=$1; shift
  rm -rf "$data"; mkdir -p "$data"
  local args=()
  for s in "$@"; do args+=(--script "$s"); done
  dotnet "$SQLSERVER" --port $SQLPORT --data "$data" --user sa --password 'KsData#2024' "${args[@]}" > "$data/server.log" 2>&1 &
  SQLPID=$!
  trap 'kill $SQLPID 2>/dev/null || true' EXIT
  for _ in $(seq 1 100); do
    (echo > /dev/tcp/127.0.0.1/$SQLPORT) 2>/dev/null && return 0
    kill -0 $SQLPID 2>/dev/null || { cat "$data/server.log"; exit 1; }
    sleep 0.2
  done
  echo "SQL Server stand-in did not start" >&2; exit 1
}

case "${1:-}" in
  test)
    build
    sqlserver data/test-sql db/create.sql
    out=$(mktemp)
    set +e
    mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      tests/bin/Debug/net48/BLL.Tests.dll -noshadow -parallel none -xml "$out" "${@:2}"
    rc=$?
    set -e
    python3 - "$out" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed, %s skipped" % (a.get("passed"), a.get("failed"), a.get("skipped")))
PY
    exit $rc
    ;;
  start)
    build
    sqlserver data/sql db/create.sql db/main.sql db/tenant.sql db/example.sql db/tenant.sql db/vv_machines.sql
    cd KSDataSync/bin/Debug/net48
    mono KSDataSync.exe
    ;;
  *)
    echo "usage: ks.sh test|start" >&2; exit 2 ;;
esac

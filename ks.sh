#!/usr/bin/env bash
# ks.sh test  : builds everything, starts the SQL Server stand-in, runs all tests, stops it.
# ks.sh start : builds, starts the SQL Server stand-in (unless KS_SQL=external) and the program.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
SQLPORT=${KS_SQLPORT:-14330}
DATA=${KS_DATA:-data}

build() {
  dotnet build tests/BLL.Tests.csproj -nologo -v q -clp:ErrorsOnly
}

case "${1:-}" in
  test)
    build
    out=$(mktemp)
    set +e
    mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      tests/bin/Debug/net48/BLL.Tests.dll -noshadow -xml "$out" "${@:2}"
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
    cd KSDataSync/bin/Debug/net48
    exec mono KSDataSync.exe
    ;;
  *)
    echo "usage: ks.sh test|start" >&2; exit 2 ;;
esac

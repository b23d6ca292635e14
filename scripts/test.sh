#!/usr/bin/env bash
# Builds everything and runs all tests against a fresh local PostgreSQL database "licensing_tests".
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/postgres.sh
su postgres -c "dropdb --if-exists licensing_tests && createdb -O licensing licensing_tests"
export LICENSING_TEST_DB="Host=127.0.0.1;Port=5432;Username=licensing;Password=licensing;Database=licensing_tests"
log=$(mktemp)
status=0
dotnet build Jalvivex.Licensing.slnx
dotnet test Jalvivex.Licensing.slnx --no-build 2>&1 | tee "$log" || status=$?
# One plain summary line: "N passed, N failed".
summary=$(grep -Eo 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1 || true)
if [ -n "$summary" ]; then
  failed=$(echo "$summary" | grep -Eo '[0-9]+' | head -n 1)
  passed=$(echo "$summary" | grep -Eo '[0-9]+' | tail -n 1)
  echo "$passed passed, $failed failed"
fi
exit $status

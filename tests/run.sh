#!/usr/bin/env bash
# The test command: builds and starts the site (start.sh), runs the xunit tests against it on
# 127.0.0.1, then stops everything that start.sh started. Exits non-zero when a test fails.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p .run
SITE_PORT=${SITE_PORT:-8080}
./start.sh > .run/start.log 2>&1 &
started=$!
trap 'kill $started 2>/dev/null; wait $started 2>/dev/null || true' EXIT

# The first request compiles the site under Mono, so allow it a few minutes.
for i in $(seq 1 300); do
  code=$(curl -s -o /dev/null -w '%{http_code}' --max-time 60 "http://127.0.0.1:$SITE_PORT/error/notfound" || true)
  [ "$code" = 404 ] && break
  kill -0 $started 2>/dev/null || { cat .run/start.log; exit 1; }
  sleep 1
done
[ "$code" = 404 ] || { echo "The site did not start"; cat .run/start.log; exit 1; }

SITE_URL="http://127.0.0.1:$SITE_PORT" dotnet test tests/Payment.Web.Tests -nologo

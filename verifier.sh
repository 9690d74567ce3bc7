#!/usr/bin/env bash
# Builds and runs every test; PostgreSQL and the Avomark stand-in server are started here.
. "$(dirname "$0")/environnement.sh"
set +e
dotnet test norteRo.slnx --no-build 2>&1 | tee /tmp/norteRo-verifier.log
code=${PIPESTATUS[0]}
set -e
grep -oE "Failed: +[0-9]+, Passed: +[0-9]+, Skipped: +[0-9]+" /tmp/norteRo-verifier.log | tail -1 \
  | awk -F'[:,] +' '{ print $4 " passed, " $2 " failed, " $6 " skipped" }'
exit $code

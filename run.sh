#!/usr/bin/env bash
# bash run.sh start: builds the solution, starts Azurite (in memory), the spaCy stand-in and the Functions host stand-in
#                    with the function app on http://127.0.0.1:7071, and keeps them running until Ctrl+C.
# bash run.sh test:  the same, then runs the tests and stops what it started.
# Logs and the host's working folder (the functions' C:\Home\Output) are in .run/.
set -u
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite ] && [ -d node_modules/compromise ] || npm ci --no-audit --no-fund || exit 1
dotnet build iDAPv2.sln -nologo -v q -clp:NoSummary || exit 1

rm -rf .run && mkdir -p '.run/C:\Home\Output'
pids=()
stop() { # the last started first; a process still there after 15 s is killed
  for ((i = ${#pids[@]} - 1; i >= 0; i--)); do
    kill "${pids[i]}" 2>/dev/null || continue
    for _ in $(seq 1 30); do kill -0 "${pids[i]}" 2>/dev/null || continue 2; sleep 0.5; done
    kill -9 "${pids[i]}" 2>/dev/null
  done
}
trap stop EXIT
trap 'exit 130' INT TERM
start() { # name, line of its log that says it is ready, command...
  local name=$1 ready=$2; shift 2
  setsid "$@" > ".run/$name.log" 2>&1 & # its own session: Ctrl+C reaches the script, which stops the three in order
  pids+=($!)
  for _ in $(seq 1 120); do
    grep -qs "$ready" ".run/$name.log" && return 0
    kill -0 "${pids[-1]}" 2>/dev/null || break
    sleep 0.5
  done
  echo "$name did not start:"; cat ".run/$name.log"; exit 1
}
start azurite "Table service is successfully listening" node_modules/.bin/azurite --silent --inMemoryPersistence --disableTelemetry \
  --skipApiVersionCheck --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1
start spacy "listening" node stubs/spacy/server.js
start host "Now listening" bash -c 'cd .run && exec ../stubs/FunctionsHost/bin/Debug/net10.0/FunctionsHost'

if [ "${1:-start}" = test ]; then
  dotnet test iDAPv2.sln --no-build -nologo
else
  echo "Function app on http://127.0.0.1:7071/api/<FunctionName>; Ctrl+C stops it"
  wait
fi

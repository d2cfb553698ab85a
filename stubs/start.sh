#!/usr/bin/env bash
# The start: builds the stand-in voice-mail server's databases from stubs/cxnserver/*.sql, starts
# the notification server stand-in on NOTIFY_PORT (8085), then the program against both; options
# given are passed on to it. The stand-in stops when the program ends (Enter).
set -e
cd "$(dirname "$0")/.."
strPort=${NOTIFY_PORT:-8085}
for strScript in stubs/cxnserver/*.sql; do
    rm -f "${strScript%.sql}.db3"
    sqlite3 "${strScript%.sql}.db3" < "$strScript"
done
python3 stubs/notify_server.py "$strPort" &
iServerPid=$!
trap 'kill $iServerPid' EXIT
dotnet run --project src -- -t "$PWD/stubs/cxnserver" -l admin -p secret \
    -u "http://127.0.0.1:$strPort/sms/restService/sendAdjusterMsg" "$@"

#!/bin/sh
# Starts and stops the TaxCore stand-in (stand-in for the tax authority's TaxCore.API server and
# its time server) in the background.
#   stubs/taxcore/run.sh start   builds and starts it on $TAXCORE_HOST:$TAXCORE_PORT (127.0.0.1:7580)
#   stubs/taxcore/run.sh stop    ends it
# Log and pid files go to the state folder: stubs/state, or $ZENVOZA_STUB_STATE.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${ZENVOZA_STUB_STATE:-$here/../state}
mkdir -p "$state"
state=$(cd "$state" && pwd)
url="http://${TAXCORE_HOST:-127.0.0.1}:${TAXCORE_PORT:-7580}/"

case "$1" in
start)
    if [ -f "$state/taxcore.pid" ] && kill -0 "$(cat "$state/taxcore.pid")" 2>/dev/null; then
        echo "TaxCore stand-in already running"
        exit 0
    fi
    dotnet build "$here/TaxCoreStub.csproj" -nologo -v q -o "$state/taxcore-bin" >/dev/null
    ZENVOZA_STUB_STATE="$state" nohup dotnet "$state/taxcore-bin/TaxCoreStub.dll" >"$state/taxcore.log" 2>&1 &
    echo $! >"$state/taxcore.pid"
    for i in $(seq 1 60); do
        curl -sf -o /dev/null "$url" && break
        kill -0 "$(cat "$state/taxcore.pid")" 2>/dev/null || { cat "$state/taxcore.log" >&2; exit 1; }
        sleep 0.5
    done
    curl -sf -o /dev/null "$url" || { echo "TaxCore stand-in did not answer on $url" >&2; exit 1; }
    echo "TaxCore stand-in on $url (log: $state/taxcore.log)"
    ;;
stop)
    if [ -f "$state/taxcore.pid" ]; then
        kill "$(cat "$state/taxcore.pid")" 2>/dev/null || true
        rm -f "$state/taxcore.pid"
    fi
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac

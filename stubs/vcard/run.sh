#!/bin/sh
# Starts and stops the card side of the stand-ins: pcscd with Debian's vsmartcard-vpcd reader
# driver (readers "Virtual PCD 00 00" and "Virtual PCD 00 01") and the virtual secure element
# (stand-in for the tax authority's smart card) in reader "Virtual PCD 00 00" ($VPCD_PORT 35964: "00 01").
#   stubs/vcard/run.sh start   builds and starts both (pcscd only when it is not running)
#   stubs/vcard/run.sh stop    ends the virtual card, and pcscd when this script started it
# Needs apt packages pcscd and vsmartcard-vpcd, and mono's certmgr (mono-devel) on first run.
# Log and pid files go to the state folder: stubs/state, or $ZENVOZA_STUB_STATE.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${ZENVOZA_STUB_STATE:-$here/../state}
mkdir -p "$state"
state=$(cd "$state" && pwd)

pcscd_alive() {
    [ -f /run/pcscd/pcscd.pid ] && kill -0 "$(cat /run/pcscd/pcscd.pid)" 2>/dev/null
}

case "$1" in
start)
    if [ ! -f /etc/reader.conf.d/vpcd ]; then
        echo "vsmartcard-vpcd is not installed (apt-get install pcscd vsmartcard-vpcd)" >&2
        exit 1
    fi
    if ! pcscd_alive; then
        pcscd
        for i in 1 2 3 4 5 6 7 8 9 10; do pcscd_alive && break; sleep 0.5; done
        cp /run/pcscd/pcscd.pid "$state/pcscd.pid"
    fi
    if [ -f "$state/vcard.pid" ] && kill -0 "$(cat "$state/vcard.pid")" 2>/dev/null; then
        echo "virtual card already running"
        exit 0
    fi
    dotnet build "$here/vcard.csproj" -nologo -v q -o "$state/vcard-bin" >/dev/null
    ZENVOZA_STUB_STATE="$state" nohup dotnet "$state/vcard-bin/vcard.dll" >"$state/vcard.log" 2>&1 &
    echo $! >"$state/vcard.pid"
    for i in $(seq 1 60); do
        grep -q "card ready in the reader" "$state/vcard.log" && break
        kill -0 "$(cat "$state/vcard.pid")" 2>/dev/null || { cat "$state/vcard.log" >&2; exit 1; }
        sleep 0.5
    done
    grep -q "card ready in the reader" "$state/vcard.log" || { echo "virtual card not in the reader" >&2; exit 1; }
    sleep 1
    echo "virtual card in reader 'Virtual PCD 00 0$(( ${VPCD_PORT:-35963} - 35963 ))' (log: $state/vcard.log)"
    ;;
stop)
    own=$(cat "$state/vcard.pid" 2>/dev/null || echo none)
    if [ -f "$state/vcard.pid" ]; then
        kill "$(cat "$state/vcard.pid")" 2>/dev/null || true
        rm -f "$state/vcard.pid"
    fi
    if [ -f "$state/pcscd.pid" ]; then
        # pcscd stays while a second copy's virtual card (another state folder) still uses it.
        pgrep -f "vcard-bin/vcard.dll" | grep -qvx "$own" || kill "$(cat "$state/pcscd.pid")" 2>/dev/null || true
        rm -f "$state/pcscd.pid"
    fi
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac

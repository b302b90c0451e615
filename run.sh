#!/usr/bin/env bash
# Starts ZenvoZa on this machine with the stand-ins of stubs/ (see README): pcscd with the virtual
# secure element, the TaxCore stand-in, then the program itself under Mono in a virtual X display
# (Xvfb) for its tray icon unless $DISPLAY is set. The console is the program's own; the stand-ins stop when it ends.
# The program runs in $ZENVOZA_APP_DIR (run/), where it keeps its database, licence file and logs.
# A second copy beside the first takes other values of these (defaults in brackets):
#   ZENVOZA_APP_DIR (run)  ZENVOZA_STUB_STATE (stubs/state)  VPCD_PORT (35963)  ZENVOZA_DISPLAY (99)
#   TAXCORE_HOST (127.0.0.1)  TAXCORE_PORT (7580)  ZENVOZA_PORT (7555)
set -e
root=$(cd "$(dirname "$0")" && pwd)
app=${ZENVOZA_APP_DIR:-$root/run}
export ZENVOZA_STUB_STATE=${ZENVOZA_STUB_STATE:-$root/stubs/state}
export TAXCORE_URL="http://${TAXCORE_HOST:-127.0.0.1}:${TAXCORE_PORT:-7580}"

dotnet build "$root/src/ZenvoZa.csproj" -nologo -v q -o "$app" >/dev/null
# This machine's settings: the online probe goes to the TaxCore stand-in, not to public hosts.
cat > "$app/ZenvoZa.local.config" <<CONFIG
<appSettings>
  <add key="localHostPort" value="${ZENVOZA_PORT:-7555}" />
  <add key="OnlineProbeUrl" value="$TAXCORE_URL/" />
</appSettings>
CONFIG

"$root/stubs/taxcore/run.sh" start
"$root/stubs/vcard/run.sh" start
trap '"$root/stubs/vcard/run.sh" stop; "$root/stubs/taxcore/run.sh" stop' EXIT
cd "$app"
# On a desktop the tray and message boxes go to $DISPLAY. Elsewhere they go to a virtual display
# (Xvfb) :$ZENVOZA_DISPLAY (99) with its cookie in $app/.Xauthority, and a system tray (trayer,
# top left) is started on it before the program; README says how to reach both with xdotool.
if [ -n "$DISPLAY" ]; then
    MONO_IOMAP=all mono ZenvoZa.exe
else
    MONO_IOMAP=all xvfb-run -n "${ZENVOZA_DISPLAY:-99}" -f "$PWD/.Xauthority" \
        sh -c 'trayer --edge top --align left --widthtype request --height 24 --SetDockType false >/dev/null 2>&1 & sleep 1; exec mono ZenvoZa.exe'
fi

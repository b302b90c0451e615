#!/usr/bin/env bash
# Installs what the build and tests need, builds, starts the stand-ins (virtual card with pcscd,
# TaxCore stand-in) and runs the tests under Mono; the stand-ins stop afterwards.
set -e
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
bash .ci/install
export ZENVOZA_STUB_STATE=${ZENVOZA_STUB_STATE:-$root/stubs/state}
export TAXCORE_CLOCK_OFFSET_MS=${TAXCORE_CLOCK_OFFSET_MS:-1500}   # the stand-in's clock ahead, for the NTP test
stubs/taxcore/run.sh start
stubs/vcard/run.sh start
trap 'stubs/vcard/run.sh stop; stubs/taxcore/run.sh stop' EXIT
xvfb-run -a dotnet test tests/ZenvoZa.Tests

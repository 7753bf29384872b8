#!/bin/bash
# Builds DesktopNest and starts it under Mono with the Windows host's stand-ins from stubs/,
# passing its arguments on (--background, --new-box). Without a display it runs in Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -c Release -v quiet -nologo
source stubs/host.sh
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1920x1080x24" mono src/bin/Release/net48/DesktopNest.exe "$@"
fi
exec mono src/bin/Release/net48/DesktopNest.exe "$@"

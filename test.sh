#!/bin/bash
# Installs what is missing, builds DesktopNest and its tests, and runs the tests under Mono in Xvfb
# with a window manager and HOME at a fresh temporary folder, so the desktop, saved state and
# registry are the tests' own.
set -euo pipefail
cd "$(dirname "$0")"
PACKAGES="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth x11-utils openbox fonts-noto-cjk gcc"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $PACKAGES
fi
dotnet build tests -c Release
RUNNER="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME="$(mktemp -d)"
trap 'rm -rf "$HOME"' EXIT
source stubs/host.sh
# A window manager, as on a desktop, so that a window can be minimized.
xvfb-run -a -s "-screen 0 1920x1080x24" bash -c 'openbox >/dev/null 2>&1 & sleep 1; mono "$0" "$@"' \
    "$RUNNER" tests/bin/Release/net48/DesktopNest.Tests.dll -noshadow "$@"

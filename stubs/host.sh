# Stand-in for the Windows host around DesktopNest under Mono; sourced by start.sh and test.sh.
# Every Windows has the per-user Run key; Mono's registry (files under ~/.mono/registry, key names
# lowercased) gets it here. The user32 and shell32 stand-ins are built beside the executable by
# src/DesktopNest.csproj and found through LD_LIBRARY_PATH.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
export LD_LIBRARY_PATH="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/src/bin/Release/net48${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all

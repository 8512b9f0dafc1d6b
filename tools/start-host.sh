#!/usr/bin/env bash
# Starts the host example on a virtual display (Xvfb :99), in the output folder beside the library and
# Gestione Studio. Calls are read from standard input: one a line, name and arguments separated by tabs.
cd "$(dirname "$0")/../bin" || exit 1
export DISPLAY=${DISPLAY:-:99}
if [ "$DISPLAY" = ":99" ] && ! pgrep -f "Xvfb :99" >/dev/null; then
    Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &
    sleep 1
fi
exec mono PdsHost.exe

#!/usr/bin/env bash
# Stand-in for the Windows desktop: starts Xvfb on a free display as the host and, inside it, a
# two-monitor Xephyr (+xinerama, 1280x800 and 1024x768), exports DISPLAY and LD_LIBRARY_PATH (the
# stand-in Win32 libraries built in stubs/win32), runs the command it is given, stops both servers
# when that ends and passes on its exit code.
set -u
here=$(cd "$(dirname "$0")" && pwd)

free_display() { # first display number from $1 on that has neither a lock file nor a socket
    local n=$1
    while [ -e "/tmp/.X$n-lock" ] || [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n + 1)); done
    echo "$n"
}

start_server() { # display, command...: starts an X server and waits until it listens
    local display=$1; shift
    "$@" ":$display" -nolisten tcp >/dev/null 2>&1 &
    for _ in $(seq 100); do [ -S "/tmp/.X11-unix/X$display" ] && [ -e "/tmp/.X$display-lock" ] && return 0; sleep 0.1; done
    echo "desktop.sh: $1 :$display did not start" >&2
    return 1
}

stop() {
    [ -n "${desk_pid:-}" ] && kill "$desk_pid" 2>/dev/null
    [ -n "${host_pid:-}" ] && kill "$host_pid" 2>/dev/null
    wait 2>/dev/null
}
trap stop EXIT

host=$(free_display 90)
start_server "$host" Xvfb -screen 0 2400x900x24 || exit 1
host_pid=$!
desk=$(free_display $((host + 1)))
DISPLAY=:$host start_server "$desk" Xephyr +xinerama -screen 1280x800 -screen 1024x768 || exit 1
desk_pid=$!

export DISPLAY=:$desk
export LD_LIBRARY_PATH="$here/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
"$@"

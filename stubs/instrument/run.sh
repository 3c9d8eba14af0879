#!/bin/sh
# Starts one simulated instrument (a stand-in for the real analyzer, see sim.py) behind a socat
# pseudo-terminal pair; the terminal picks PORT in its port list.
#   stubs/instrument/run.sh /dev/ttyUSB9 [--speed N] [--sample G] [--water FRACTION]
# Stop it with Ctrl+C or kill; socat and the PORT link go with it.
[ -n "$1" ] || { echo "usage: $0 PORT [--speed N]" >&2; exit 2; }
exec python3 "$(dirname "$0")/sim.py" "$@"

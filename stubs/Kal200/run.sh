#!/bin/sh
# Runs one KAL200 stand-in (Kal200.cs) on the pseudo-terminal /dev/ttyUSB<n> until killed.
# Usage: stubs/Kal200/run.sh <n> <range> <logfile>   (several calibrators: one run per <n>)
# Programs opening the port under Mono need LD_PRELOAD=.../stubs/ptyfix/libptyfix.so.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
exe="$dir/bin/Debug/net48/Kal200.exe"
[ -f "$exe" ] || dotnet build "$dir/Kal200.csproj" >&2
port=/dev/ttyUSB$1
exec socat PTY,link=$port,raw,echo=0 EXEC:"mono $exe $2 $3 $port"

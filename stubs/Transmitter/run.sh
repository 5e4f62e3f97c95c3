#!/bin/sh
# Starts the P26/P29 transmitter stand-in (Transmitter.cs) on a pseudo-terminal linked at /dev/ttyACM<n>,
# where the program finds it as a USB serial port. Runs until stopped (Ctrl-C or kill).
# usage: run.sh [-n <n>] [-s <statefile>] <valuesfile>
here=$(cd "$(dirname "$0")" && pwd)
n=0
state=
while getopts n:s: opt; do
    case $opt in
        n) n=$OPTARG ;;
        s) state=$(realpath -m "$OPTARG") ;;
        *) echo "usage: $0 [-n <n>] [-s <statefile>] <valuesfile>" >&2; exit 2 ;;
    esac
done
shift $((OPTIND - 1))
[ $# -eq 1 ] || { echo "usage: $0 [-n <n>] [-s <statefile>] <valuesfile>" >&2; exit 2; }
values=$(realpath -m "$1")
[ -f "$values" ] || touch "$values"
exe="$here/bin/Debug/net48/Transmitter.exe"
[ -f "$exe" ] || dotnet build "$here/Transmitter.csproj" >&2 || exit 1
exec socat PTY,link=/dev/ttyACM$n,raw,echo=0 EXEC:"mono $exe $values $state"

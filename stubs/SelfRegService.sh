#!/bin/sh
# Stand-in for a self-registering Windows service program, which these machines lack. With -Service it
# creates the service named after this file (without extension) with itself as binPath, through the sc.exe
# stand-in at $systemroot/system32/sc.exe; with -UnregServer it deletes that service.
name=$(basename "$0")
name=${name%.*}
case "$1" in
    -Service) exec mono "$systemroot/system32/sc.exe" create "$name" binPath= "$0" ;;
    -UnregServer) exec mono "$systemroot/system32/sc.exe" delete "$name" ;;
    *) echo "usage: $0 -Service | -UnregServer" >&2; exit 87 ;;
esac

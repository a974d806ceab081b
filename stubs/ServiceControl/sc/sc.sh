#!/bin/sh
# Stand-in for Windows sc.exe on PATH: runs the managed sc.exe one folder up through mono.
exec mono "$(dirname "$(readlink -f "$0")")/../sc.exe" "$@"

#!/bin/sh
# Builds the stand-in for the Windows advapi32.dll (see advapi32.c) as libadvapi32.so
# into the folder given as $1 (default: this script's folder). Put it beside the exe:
# Mono finds "advapi32.dll" as libadvapi32.so there without any dllmap.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here}
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libadvapi32.so" "$here/advapi32.c"
echo "built $out/libadvapi32.so"

#!/bin/sh
# Builds the Windows stand-in (libwin32.so) and the rapi.dll stand-in (librapi.so) into $1.
# Usage: sh stubs/win32/build.sh bin
set -e
dir=$(dirname "$0")
out=${1:?usage: build.sh OUTPUT_DIR}
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libwin32.so" "$dir/win32.c" -lgdiplus -ldl
gcc -shared -fPIC -O2 -o "$out/librapi.so" "$dir/rapi.c"

#!/bin/sh
# Builds the Windows Credential Manager stand-in (advapi32.c) as libadvapi32.so into the folder
# given (default: the current folder), e.g. the folder that holds Toolkit720.exe.
set -eu
OUT=${1:-.}
mkdir -p "$OUT"
gcc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -o "$OUT/libadvapi32.so" "$(dirname "$0")/advapi32.c"

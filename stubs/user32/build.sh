#!/bin/bash
# Stand-in for Windows user32.dll: builds libuser32.so (SetWindowPos only) into the given folder.
# Usage: stubs/user32/build.sh OUTPUT_DIR    then put OUTPUT_DIR on LD_LIBRARY_PATH for mono.
set -euo pipefail
out="${1:?usage: build.sh OUTPUT_DIR}"
mkdir -p "$out"
cc -shared -fPIC -O2 -o "$out/libuser32.so" "$(dirname "$0")/user32.c"
echo "$out/libuser32.so"

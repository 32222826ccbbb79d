#!/usr/bin/env bash
# Builds the native stand-ins in stubs/ into stubs/bin (see README, "Stand-ins").
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
gcc -shared -fPIC -O2 -o "$here/bin/libkernel32stub.so" "$here/kernel32/execution_state.c"

#!/usr/bin/env bash
# Builds the native stand-ins in stubs/ into stubs/bin (see README, "Stand-ins").
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
gcc -shared -fPIC -O2 -o "$here/bin/libkernel32stub.so" "$here/kernel32/execution_state.c" "$here/kernel32/console.c"
# ole32 (COM ShellLink), secur32 and user32: found by Mono on LD_LIBRARY_PATH=stubs/bin.
gcc -shared -fPIC -O2 -o "$here/bin/libole32.so" "$here/ole32/shelllink.c"
gcc -shared -fPIC -O2 -o "$here/bin/libsecur32.so" "$here/secur32/username.c"
gcc -shared -fPIC -O2 -o "$here/bin/libuser32.so" "$here/user32/messagebox.c" -Wl,--no-as-needed /usr/lib/libMonoSupportW.so

#!/usr/bin/env bash
# Builds every project and runs every test. The serial card-reader tests open a socat pty, so the test
# host starts with the pty modem-line shim (stubs/serial/ptymodem.c) preloaded.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/serial/ptymodem.so stubs/serial/ptymodem.c -ldl
dotnet build PaymentTerminal.sln
dotnet test PaymentTerminal.sln --no-build -e LD_PRELOAD="$PWD/stubs/serial/ptymodem.so" "$@"

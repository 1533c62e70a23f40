#!/usr/bin/env bash
# Start command: builds what is missing or out of date, then runs ExchangeArchReporter under Mono
# with the stand-ins from stubs/ (libkernel32.so preloaded, the stand-in powershell.exe on PATH).
# No arguments or --gui opens the window (needs a display: xvfb-run ./run.sh); any other
# arguments run the command line. Build output goes to standard error.
set -e
root="$(cd "$(dirname "$0")" && pwd)"
exe="$root/src/bin/Debug/net48/ExchangeArchReporter.exe"
shell_dir="$root/stubs/ExchangeShell/bin/Debug/net48"
kernel32="$root/stubs/libkernel32.so"

if [ ! -f "$exe" ] || [ -n "$(find "$root/src" -newer "$exe" \( -name '*.cs' -o -name '*.csproj' \) -not -path '*/obj/*' -print -quit)" ]; then
    dotnet build -nologo -v q -clp:NoSummary "$root/src/ExchangeArchReporter.csproj" >&2
fi
if [ ! -f "$shell_dir/powershell.exe" ] || [ -n "$(find "$root/stubs/ExchangeShell" -maxdepth 1 -type f -newer "$shell_dir/powershell.exe" -print -quit)" ]; then
    dotnet build -nologo -v q -clp:NoSummary "$root/stubs/ExchangeShell/ExchangeShell.csproj" >&2
    # Mono's Process.Start finds the stand-in on PATH only when it is executable.
    chmod +x "$shell_dir/powershell.exe" && touch "$shell_dir/powershell.exe"
fi
if [ ! -f "$kernel32" ] || [ "$root/stubs/kernel32.c" -nt "$kernel32" ]; then
    gcc -shared -fPIC -o "$kernel32" "$root/stubs/kernel32.c"
fi

export PATH="$shell_dir:$PATH"
LD_PRELOAD="$kernel32${LD_PRELOAD:+:$LD_PRELOAD}" exec mono "$exe" "$@"

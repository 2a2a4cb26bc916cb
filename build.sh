#!/usr/bin/env bash
# Builds the solution; with "test", runs every test project too (under Xvfb, for WinForms) and ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build RenmeTor.sln -c Release -nologo -v q
if [ "${1:-}" = "test" ]; then
  # The licence server (https) is pointed at a closed port of this machine: unreachable, so refused.
  export https_proxy=http://127.0.0.1:9 HTTPS_PROXY=http://127.0.0.1:9
  # Mono's WinForms keeps the last file-dialog folder in ~/.mono/mwf_config; once that folder is gone, the next file
  # dialog stops on a message box, so the test run starts without it.
  rm -f "$HOME/.mono/mwf_config"
  log=$(mktemp); status=0
  xvfb-run -a dotnet test RenmeTor.sln -c Release --no-build -nologo | tee "$log" || status=$?
  grep -oE 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | awk '{f += $2; p += $4} END {print p + 0 " passed, " f + 0 " failed"}'
  rm -f "$log"
  exit $status
fi

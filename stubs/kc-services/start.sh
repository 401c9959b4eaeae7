#!/usr/bin/env bash
# Starts the KC services stand-in in the background on 127.0.0.1:443 (after setup.sh) and waits
# until it answers.
set -euo pipefail
dir=/var/lib/raldabex-kc-stub
if ! curl -s -o /dev/null https://portal.example/; then
  KC_STUB_CERT="$dir/server.pfx" nohup dotnet "$dir/app/KcServices.dll" >"$dir/stub.log" 2>&1 &
  for _ in $(seq 1 60); do curl -s -o /dev/null https://portal.example/ && break; sleep 0.5; done
fi
curl -sf -o /dev/null https://portal.example/

#!/usr/bin/env bash
# Stops the stand-ins that stubs/start.sh started.
run=${SYDALOR_RUN:-/tmp/sydalor-run}
[ -f "$run/pids" ] && xargs -r kill < "$run/pids" 2>/dev/null
rm -f "$run/pids"

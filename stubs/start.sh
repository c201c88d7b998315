#!/usr/bin/env bash
# Starts SYDALOR's stand-ins on 127.0.0.1 in the background (build first: dotnet build SYDALOR.sln):
#   SQL Server stand-in (stubs/SqlServer) on 14333, a new database in $SYDALOR_RUN/sydalor.db from schema.sql;
#   Epharma stand-in (stubs/Epharma) on 18085, login farmacia / senha segredo;
#   Debian's aiosmtpd on 2525, keeping the messages in the maildir $SYDALOR_RUN/mail.
# The ports are the ones tests/App.config and examples/App.config name. Stop them with stubs/stop.sh.
set -euo pipefail
cd "$(dirname "$0")/.."
run=${SYDALOR_RUN:-/tmp/sydalor-run}
bash stubs/stop.sh 2>/dev/null || true
rm -rf "$run" && mkdir -p "$run"   # aiosmtpd creates the Maildir itself
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port 14333 --db "$run/sydalor.db" \
  --schema SYDALOR/Database/schema.sql > "$run/sqlserver.log" 2>&1 &
echo $! > "$run/pids"
dotnet stubs/Epharma/bin/Debug/net10.0/EpharmaStandIn.dll --port 18085 --login farmacia --senha segredo \
  --pedidos stubs/Epharma/pedidos.xml > "$run/epharma.log" 2>&1 &
echo $! >> "$run/pids"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail" > "$run/smtp.log" 2>&1 &
echo $! >> "$run/pids"
for port in 14333 18085 2525; do
  for i in $(seq 1 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.2
  done
  (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || { echo "stand-in on port $port did not start, see $run/*.log" >&2; exit 1; }
done

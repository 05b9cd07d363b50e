#!/bin/bash
# The SMTP sink (stubs/SmtpSink) that receives notifications and released mail: 127.0.0.1:2525, each message an
# .eml file in /var/spool/mec-smtpsink (MEC.Server's settings SmtpServer/SmtpPort point at it). Idempotent; run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
state=/var/lib/mec-smtpsink
spool=/var/spool/mec-smtpsink
mkdir -p "$state" "$spool"

dotnet build -v q stubs/SmtpSink/SmtpSink.csproj >/dev/null

up() { (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; }
if ! up; then
    nohup mono build/SmtpSink.exe 2525 "$spool" >"$state/sink.log" 2>&1 &
    echo $! > "$state/sink.pid"
    for i in $(seq 60); do up && break; sleep 0.5; done
    up || { cat "$state/sink.log"; exit 1; }
fi
echo "SMTP sink on 127.0.0.1:2525, writing to $spool"

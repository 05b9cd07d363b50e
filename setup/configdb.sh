#!/bin/bash
# Configuration databases: the Jet stand-in (stubs/Jet) reads them through Mono.Data.Sqlite and SQLite.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get install -y -q libsqlite3-0 libmono-sqlite4.0-cil >/dev/null
test -f /usr/lib/mono/4.5/Mono.Data.Sqlite.dll
echo "configdb: Mono.Data.Sqlite and libsqlite3 installed"

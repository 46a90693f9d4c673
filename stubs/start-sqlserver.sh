#!/usr/bin/env bash
# Sets up and starts the SQL Server stand-in (not SQL Server) for the installer's tests and tries:
# the unixODBC driver "SQL Server" (FreeTDS), the data source "Dynamics", the same data source in
# Mono's registry where the installer looks for it, then the stand-in on 127.0.0.1:1433 in the
# background, waiting until it accepts a login.
#   usage: stubs/start-sqlserver.sh [DATAFOLDER]   (SA_PASSWORD, default StandIn#1)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
data=${1:-$here/../.sqldata}
password=${SA_PASSWORD:-StandIn#1}
driver=$(ls /usr/lib/*/odbc/libtdsodbc.so | head -n 1)

printf '[SQL Server]\nDescription=FreeTDS ODBC driver\nDriver=%s\n' "$driver" | odbcinst -i -d -r >/dev/null
printf '[Dynamics]\nDriver=SQL Server\nServer=127.0.0.1\nPort=1433\nTDS_Version=7.4\n' | odbcinst -i -s -l -r >/dev/null
reg="/etc/mono/registry/LocalMachine/software/odbc/odbc.ini/odbc data sources"
mkdir -p "$reg"
printf '<values>\n<value name="Dynamics"\ntype="string">SQL Server</value>\n</values>\n' > "$reg/values.xml"

dotnet build -nologo -v q "$here/SqlServerStandIn/SqlServerStandIn.csproj" -o "$here/SqlServerStandIn/bin/out" >/dev/null
pkill -f SqlServerStandIn.exe && sleep 1 || true
mkdir -p "$data"
nohup mono "$here/SqlServerStandIn/bin/out/SqlServerStandIn.exe" "$data" "$password" "$here/seed.sql" > "$data/standin.log" 2>&1 &
for i in $(seq 1 60); do
  if echo "select 1" | isql -b Dynamics sa "$password" >/dev/null 2>&1; then
    echo "SQL Server stand-in ready on 127.0.0.1:1433 (data in $data, log $data/standin.log)"
    exit 0
  fi
  sleep 1
done
echo "SQL Server stand-in did not start; see $data/standin.log" >&2
exit 1

#!/usr/bin/env bash
# Sets this machine up to run XStream against the stand-ins: PostgreSQL and the servers, a build, the
# SQL Server stand-in with fresh databases holding the example rows of stubs/example/, and the
# registry values that point CxtbllAccess at it. Run as root.
#   bash stubs/setup.sh            one server: HKLM\SOFTWARE\QuavoTec names 127.0.0.1 (port 1433)
#   bash stubs/setup.sh --hosted   SYRADEXHosted=1 with the named instances INSTA and INSTB (SQL Browser on UDP 1434)
set -euo pipefail
cd "$(dirname "$0")/.."

bash stubs/SqlServer/pg-setup.sh
[ -f stubs/servers.sh ] && bash stubs/servers.sh
dotnet build XStream.slnx -nologo -v q

if [ "${1:-}" = --hosted ]; then
    listen="--listen 14331=xstream_insta --listen 14332=xstream_instb --instance INSTA=14331 --instance INSTB=14332"
    databases="xstream_insta xstream_instb"; ports="14331 14332"; hosted=1
else
    listen="--listen 1433=xstream"; databases="xstream"; ports="1433"; hosted=""
fi

pidfile=/tmp/xstream-sqlserver.pid
[ -f $pidfile ] && kill "$(cat $pidfile)" 2>/dev/null && sleep 1
nohup mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe --pg "Host=127.0.0.1;Username=xstream;Password=xstream" \
    $listen --init > /tmp/xstream-sqlserver.log 2>&1 &
echo $! > $pidfile
for port in $ports; do
    for i in $(seq 1 60); do ss -ltn | grep -q "127.0.0.1:$port " && break; sleep 1; done
done

cardinal=/tmp/xstream-cardinal.pid
[ -f $cardinal ] && kill "$(cat $cardinal)" 2>/dev/null
nohup mono stubs/Cardinal/bin/Debug/net48/CardinalStandIn.exe 8081 /srv/xstream-cardinal < /dev/null > /tmp/xstream-cardinal.log 2>&1 &
echo $! > $cardinal

for db in $databases; do
    for f in stubs/example/*.sql; do
        [ -f "$f" ] && PGPASSWORD=xstream psql -h 127.0.0.1 -U xstream -d "$db" -q -v ON_ERROR_STOP=1 -f "$f"
    done
done

csharp -e "
var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"SOFTWARE\\\\QuavoTec\");
k.SetValue(\"Provider\", \"SQLOLEDB\"); k.SetValue(\"Server\", \"127.0.0.1\"); k.SetValue(\"InitCatalog\", \"xstream\");
k.SetValue(\"User\", \"xstream\"); k.SetValue(\"PW\", \"xstream\"); k.SetValue(\"SYRADEXHosted\", \"$hosted\"); k.Close();
Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(\"SOFTWARE\\\\Microsoft\\\\Microsoft SQL Server\\\\Instance Names\\\\SQL\", false);
if (\"$hosted\" == \"1\") {
    var s = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"SOFTWARE\\\\Microsoft\\\\Microsoft SQL Server\\\\Instance Names\\\\SQL\");
    s.SetValue(\"INSTA\", \"MSSQL.1\"); s.SetValue(\"INSTB\", \"MSSQL.2\"); s.Close();
}"
echo "SQL Server stand-in on $ports (log /tmp/xstream-sqlserver.log); registry set${hosted:+ (hosted: INSTA, INSTB)}."

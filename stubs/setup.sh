#!/usr/bin/env bash
# Sets this machine up to run XStream against the stand-ins: PostgreSQL and the servers, a build, the
# SQL Server stand-in with fresh databases holding the example rows of stubs/example/, and the
# registry values that point CxtbllAccess at it; also the example plugin in the start's Plugins folder, a PGP key
# pair in /srv/xstream-keys and the file mover examples' files. Run as root.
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
[ -f $cardinal ] && kill "$(cat $cardinal)" 2>/dev/null || true
nohup mono stubs/Cardinal/bin/Debug/net48/CardinalStandIn.exe 8081 /srv/xstream-cardinal < /dev/null > /tmp/xstream-cardinal.log 2>&1 &
echo $! > $cardinal

# The example plugin for the first cycle to import (10_batch.sql's EXAMPLEBATCH / EXAMPLEQUEUE tasks run through it).
mkdir -p XStream/bin/Debug/net48/Plugins
cp examples/ExamplePlugin/bin/Debug/net48/ExamplePlugin.plugin.dll XStream/bin/Debug/net48/Plugins/

# An RSA key pair without passphrase for the SynoLin PGP example (40_batchexports.sql): pub.asc, sec.asc.
keys=/srv/xstream-keys
if [ ! -s $keys/pub.asc ]; then
    mkdir -p $keys/gnupg && chmod 700 $keys/gnupg
    gpg --homedir $keys/gnupg --batch --passphrase '' --quick-gen-key 'XStream example <xstream@example.com>' rsa2048 cert never
    gpg --homedir $keys/gnupg --batch --passphrase '' --quick-add-key \
        "$(gpg --homedir $keys/gnupg --list-keys --with-colons | awk -F: '/^fpr/ {print $10; exit}')" rsa2048 encr never
    gpg --homedir $keys/gnupg --armor --export > $keys/pub.asc
    gpg --homedir $keys/gnupg --batch --armor --export-secret-keys > $keys/sec.asc
    gpgconf --homedir $keys/gnupg --kill gpg-agent
fi

# The example rows in each database, and the files for its file mover tasks (50_filemover.sql). Hosted, the
# instances share the servers: each database's tasks take files named <database>-fm-* and put what they send
# under out/<database>, so neither instance takes or overwrites the other's files.
for db in $databases; do
    for f in stubs/example/*.sql; do
        [ -f "$f" ] && PGPASSWORD=xstream psql -h 127.0.0.1 -U xstream -d "$db" -q -v ON_ERROR_STOP=1 -f "$f"
    done
    prefix=""
    if [ -n "$hosted" ]; then
        prefix="$db-"
        mkdir -p /srv/xstream/out/$db && chmod 0777 /srv/xstream/out/$db
        PGPASSWORD=xstream psql -h 127.0.0.1 -U xstream -d "$db" -q -v ON_ERROR_STOP=1 -v db="$db" <<'SQL'
UPDATE tblimportexportconfig SET configxml = replace(replace(configxml, 'value="out"', 'value="out/' || :'db' || '"'),
                                                     'value="fm-', 'value="' || :'db' || '-fm-');
SQL
    fi
    echo "file mover example, file system" > /srv/xstream/local-in/${prefix}fm-fs-example.txt
    head -c 256 /dev/urandom > /srv/xstream/local-in/${prefix}fm-ftp-example.bin
    echo "file mover example, from FTP" > /srv/xstream/in/${prefix}fm-ftpin-example.txt
    echo "file mover example, from SFTP" > /srv/xstream/in/${prefix}fm-sftp-example.txt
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

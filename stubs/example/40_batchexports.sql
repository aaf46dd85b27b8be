-- Example batch exports, daily, onto the FTP server of stubs/servers.sh (127.0.0.1:2121 into /srv/xstream/out):
-- SynoLin (ExportType 13) plain and with UsePGP (public key from stubs/setup.sh: /srv/xstream-keys/pub.asc, written
-- without its leading '/' as SynoLin puts a '\' before it), and a generic delimited export (14) of today's deliveries.
INSERT INTO tblimportexportconfig (configtype, configxml, exporttype) VALUES
('BESynoLin', '<appSettings><add key="FtpAddress" value="127.0.0.1:2121"/><add key="Login" value="xstream"/><add key="Password" value="xstream"/>
  <add key="RemotePath" value="out"/><add key="CustID" value="SYNO"/></appSettings>', 13),
('BESynoLinPgp', '<appSettings><add key="FtpAddress" value="127.0.0.1:2121"/><add key="Login" value="xstream"/><add key="Password" value="xstream"/>
  <add key="RemotePath" value="out"/><add key="CustID" value="SYNO"/><add key="UsePGP" value="yes"/>
  <add key="KeyFileName" value="srv/xstream-keys/pub.asc"/></appSettings>', 13),
('BEGeneric', '<appSettings><add key="FtpAddress" value="127.0.0.1:2121"/><add key="Login" value="xstream"/><add key="Password" value="xstream"/>
  <add key="RemotePath" value="out"/><add key="CustID" value="GEN"/><add key="RequireSignatures" value="no"/>
  <add key="DataStoredProcedure" value="spXS_GenericDeliveryExport"/><add key="SignatureStoredProcedure" value="spXS_GenericDeliverySignatures"/>
  <add key="DataFilenameFormat" value="''POD_xxxx_''yyyyMMdd''.csv''"/><add key="RandomStringLength" value="4"/>
  <add key="OutputFileNameDataField" value="customer"/></appSettings>', 14);

WITH s AS (
    INSERT INTO tblschedule (intervalminutes) SELECT 1440 FROM generate_series(1, 3) RETURNING pkid
), n AS (
    SELECT pkid, row_number() OVER (ORDER BY pkid) AS i FROM s
)
INSERT INTO tblrecurringtask (taskname, scheduleid, exporttype, configtype)
SELECT (ARRAY['SynoLin', 'SynoLinPgp', 'GenericDelimited'])[i], pkid, (ARRAY[13, 13, 14])[i],
       (ARRAY['BESynoLin', 'BESynoLinPgp', 'BEGeneric'])[i]
FROM n;

-- Today's deliveries: SYNO-2 is unsigned (SynoLin's RequireSigs leaves it out), GEN-2 too (exported, no BMP).
WITH d AS (
    INSERT INTO tbldelivery (custid, trackingnumber, pod) VALUES
    ('SYNO', 'SYNO-1', 'Ann Lee'), ('SYNO', 'SYNO-2', 'Bo Smith'), ('GEN', 'GEN-1', 'Cy Park'), ('GEN', 'GEN-2', 'Di Moss')
    RETURNING pkid, trackingnumber
)
INSERT INTO tbldeliverysignature (deliveryid, signature)
SELECT pkid, '<svg xmlns="http://www.w3.org/2000/svg" width="200" height="60"><path d="M10 50 C40 0 60 60 90 20 S150 50 190 10" stroke="black" stroke-width="3" fill="none"/></svg>'
FROM d WHERE trackingnumber IN ('SYNO-1', 'GEN-1');

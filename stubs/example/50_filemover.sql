-- Example recurring FileMover tasks (ExportType 18), every 5 minutes, against the servers of stubs/servers.sh:
-- drop files into /srv/xstream/local-in (fm-fs-*, fm-ftp-*), or /srv/xstream/in (fm-sftp-*, fm-ftpin-*).
INSERT INTO tblimportexportconfig (configtype, configxml, exporttype) VALUES
('FMFsToFs', '<appSettings><add key="SourceType" value="FileSystem"/><add key="DestinationType" value="FileSystem"/>
  <add key="SourcePath" value="/srv/xstream/local-in"/><add key="FilenamePattern" value="fm-fs-*"/>
  <add key="SourceTreatAsBinary" value="true"/><add key="FileSystemPath" value="/srv/xstream/local-out"/></appSettings>', 18),
('FMFsToFtp', '<appSettings><add key="SourceType" value="FileSystem"/><add key="DestinationType" value="FTP"/>
  <add key="SourcePath" value="/srv/xstream/local-in"/><add key="FilenamePattern" value="fm-ftp-*"/><add key="DeleteSourceFile" value="true"/><add key="SourceTreatAsBinary" value="true"/>
  <add key="FTPHost" value="127.0.0.1"/><add key="FTPPort" value="2121"/><add key="FTPUsername" value="xstream"/>
  <add key="FTPPassword" value="xstream"/><add key="FTPPath" value="out"/></appSettings>', 18),
('FMFtpToSftp', '<appSettings><add key="SourceType" value="FTP"/><add key="DestinationType" value="SFTP"/>
  <add key="SourceHost" value="127.0.0.1"/><add key="SourcePort" value="2121"/><add key="SourceUsername" value="xstream"/>
  <add key="SourcePassword" value="xstream"/><add key="SourcePath" value="in"/><add key="FilenamePattern" value="fm-ftpin-*"/>
  <add key="SourceTreatAsBinary" value="true"/><add key="SFTPHost" value="127.0.0.1"/><add key="SFTPPort" value="2222"/>
  <add key="SFTPUsername" value="xstream"/><add key="SFTPPassword" value="xstream"/><add key="SFTPPath" value="out"/></appSettings>', 18),
('FMSftpToFtpHttp', '<appSettings><add key="SourceType" value="SFTP"/><add key="DestinationType" value="FTP, HTTP"/>
  <add key="SourceHost" value="127.0.0.1"/><add key="SourcePort" value="2222"/><add key="SourceUsername" value="xstream"/>
  <add key="SourcePassword" value="xstream"/><add key="SourcePath" value="in"/><add key="FilenamePattern" value="fm-sftp-*"/>
  <add key="FTPHost" value="127.0.0.1"/><add key="FTPPort" value="2121"/><add key="FTPUsername" value="xstream"/>
  <add key="FTPPassword" value="xstream"/><add key="FTPPath" value="out"/>
  <add key="HTTPURI" value="http://127.0.0.1:8090/filemover"/><add key="HTTPContentType" value="text/plain"/></appSettings>', 18),
('FMNoSource', '<appSettings><add key="DestinationType" value="FileSystem"/><add key="FileSystemPath" value="/srv/xstream/local-out"/></appSettings>', 18);

WITH s AS (
    INSERT INTO tblschedule (intervalminutes) SELECT 5 FROM generate_series(1, 5) RETURNING pkid
), n AS (
    SELECT pkid, row_number() OVER (ORDER BY pkid) AS i FROM s
)
INSERT INTO tblrecurringtask (taskname, scheduleid, exporttype, configtype)
SELECT (ARRAY['FileMoverFsToFs', 'FileMoverFsToFtp', 'FileMoverFtpToSftp', 'FileMoverSftpToFtpHttp', 'FileMoverNoSource'])[i],
       pkid, 18, (ARRAY['FMFsToFs', 'FMFsToFtp', 'FMFtpToSftp', 'FMSftpToFtpHttp', 'FMNoSource'])[i]
FROM n;

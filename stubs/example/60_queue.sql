-- Example queue entries for Exporter, one per job, against the Cardinal stand-in (stubs/Cardinal, 127.0.0.1:8081;
-- received requests in its folder) and the servers of stubs/servers.sh (FTP 2121 into /srv/xstream/out,
-- HTTP receiver 8090 into /srv/xstream-http/queue). Tiers: retry after 1 minute 3 times, then every 10 minutes.
INSERT INTO tblimportexportconfig (configtype, configxml) VALUES
('QCardinal', '<appSettings><add key="WebServiceURL" value="http://127.0.0.1:8081/eMobile/EnterpriseEndpointService"/>
  <add key="SystemName" value="XSTREAM"/><add key="Tier1Attempts" value="3"/><add key="Tier1MinuteDelay" value="1"/>
  <add key="TierDefaultDelay" value="10"/></appSettings>'),
('QVelveTia', '<appSettings><add key="FtpAddress" value="127.0.0.1:2121"/><add key="Login" value="xstream"/>
  <add key="Password" value="xstream"/><add key="RemotePath" value="out"/><add key="Client" value="DEMO"/>
  <add key="Tier1Attempts" value="3"/><add key="Tier1MinuteDelay" value="1"/><add key="TierDefaultDelay" value="10"/></appSettings>'),
('QEdi', '<appSettings><add key="FtpAddress" value="127.0.0.1:2121"/><add key="Login" value="xstream"/>
  <add key="Password" value="xstream"/><add key="RemotePath" value="out"/><add key="StoredProcedure" value="spGetOrderLineExport"/>
  <add key="EdiFileNameFormat" value="''edi_''yyyyMMdd_HHmmss''.csv''"/><add key="ReportID" value="6001"/>
  <add key="ReportFileNameFormat" value="''edi_''yyyyMMdd_HHmmss''.pdf''"/><add key="Tier1Attempts" value="3"/>
  <add key="Tier1MinuteDelay" value="1"/><add key="TierDefaultDelay" value="10"/></appSettings>'),
('QHttp', '<appSettings/>');

-- The EDI report (printed from the export's rows).
INSERT INTO tblcustomreportformat (customreportformatid, reportname, layoutinfo) VALUES
(6001, 'EDI order lines', '<ActiveReportsLayout Version="3.1" DocumentName="Order lines"><Sections /></ActiveReportsLayout>');

-- Cardinal order 1001 (UTC-5): a pallet scanned, an item refused (parcel status CH12), signed by Ann Lee.
-- Order 1002 has an item without a line number: the stand-in answers it with a fault.
INSERT INTO tblcardinalorder (orderid, timestampoffset, completedtime, pod, signatureimage) VALUES
(1001, -300, localtimestamp, 'Ann Lee',
 '<svg xmlns="http://www.w3.org/2000/svg" width="200" height="60"><path d="M10 50 C40 0 60 60 90 20 S150 50 190 10" stroke="black" stroke-width="3" fill="none"/></svg>'),
(1002, -300, localtimestamp, NULL, NULL);
INSERT INTO tblcardinalorderitem (orderid, linenumber, description, fullasnbarcode, scanned, scantime, palletnumber, manualscan,
                                  parcelstatuscode, parcelstatuscomment) VALUES
(1001, '1', 'Invoice: 4471, box 1', '0000000000AB4471', 1, localtimestamp - interval '2 hours', 'PAL-9', 2, NULL, NULL),
(1001, '2', 'Invoice: 4472, box 2', '0000000000AB4472', NULL, NULL, '', NULL, 'CH12', 'carton torn'),
(1002, '', 'Invoice: 5001, box 1', '0000000000CD5001', 1, localtimestamp, '', NULL, NULL, NULL);

-- VelveTia stop 2001, picked up with two packages.
INSERT INTO tblvelvetiastop VALUES (2001, 'JOB-77', 'R12', 'LOC-3');
INSERT INTO tblvelvetiastopevent VALUES (2001, 'P', localtimestamp - interval '1 hour', 'Bo Smith');
INSERT INTO tblvelvetiapackage (orderroutestopid, scan_code, pkgtype, tote_pu, tote_del) VALUES
(2001, 'PKG-1', 'BOX', 'TOTE-1', NULL), (2001, 'PKG-2', 'BAG', NULL, NULL);

INSERT INTO tblqueue (orderid, actiontype, configtype, url, data, contenttype, soapaction, remoteusername, remotepassword) VALUES
(1001, 5, 'QCardinal', NULL, NULL, NULL, NULL, NULL, NULL),
(1001, 6, 'QCardinal', NULL, NULL, NULL, NULL, NULL, NULL),
(1001, 7, 'QCardinal', NULL, NULL, NULL, NULL, NULL, NULL),
(1002, 5, 'QCardinal', NULL, NULL, NULL, NULL, NULL, NULL),
(2001, 9, 'QVelveTia', NULL, NULL, NULL, NULL, NULL, NULL),
(1001, 11, 'QEdi', NULL, NULL, NULL, NULL, NULL, NULL),
(NULL, 22, 'QHttp', 'http://127.0.0.1:8090/queue', '<order id="1001" status="delivered"/>', 'text/xml', 'urn:orderStatus', 'xstream', 'xstream');

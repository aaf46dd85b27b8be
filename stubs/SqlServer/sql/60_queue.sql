-- Stand-in for SQL Server: the data the queue exports read (Cardinal order items and stops, VelveTia stops, the EDI export).
--
-- Cardinal: an order (OrderID of the queue entry) with its stop's completion, recipient (POD),
-- signature (SVG) and stop status, and its items (lines) with their scans and parcel statuses.
CREATE TABLE tblcardinalorder
(
    orderid integer PRIMARY KEY,
    timestampoffset integer,             -- the host's UTC offset in minutes (e.g. -300)
    completedtime timestamp,
    pod text,
    signatureimage text,                 -- SVG
    stopstatuscode text,
    stopstatuscomment text
);

CREATE TABLE tblcardinalorderitem
(
    pkid serial PRIMARY KEY,
    orderid integer NOT NULL REFERENCES tblcardinalorder (orderid),
    linenumber text,
    description text,                    -- 'Invoice: <number or MULTI>, ...'
    fullasnbarcode text,
    invoices text,                       -- comma list for MULTI
    scanned integer,
    scantime timestamp,
    palletnumber text,
    manualscan integer,                  -- 2: scanned as a pallet
    parcelstatuscode text,
    parcelstatuscomment text
);

-- One row per item of the order; effectiveDatetime (the scan, or now when not scanned) and
-- CompletedTime as ISO text without a zone, to which the client appends TimeStampOffset.
CREATE VIEW vwcardinalorderitem AS
    SELECT i.orderid, i.linenumber AS "lineNumber",
           to_char(coalesce(i.scantime, localtimestamp), 'YYYY-MM-DD"T"HH24:MI:SS') AS "effectiveDatetime",
           o.timestampoffset AS "TimeStampOffset", i.scanned, i.scantime AS "ScanTime",
           i.palletnumber AS "palletNumber", i.manualscan AS "ManualScan", i.description,
           i.fullasnbarcode AS "fullASNBarcode", i.invoices, i.parcelstatuscode AS "ParcelStatusCode",
           i.parcelstatuscomment AS "ParcelStatusComment", o.pod AS "POD", o.signatureimage AS "SignatureImage",
           o.stopstatuscode AS "StopStatusCode", o.stopstatuscomment AS "StopStatusComment",
           to_char(o.completedtime, 'YYYY-MM-DD"T"HH24:MI:SS') AS "CompletedTime", i.pkid
    FROM tblcardinalorderitem i
    JOIN tblcardinalorder o ON o.orderid = i.orderid;

CREATE FUNCTION spGetCardinalOrderItemActivityData(orderid integer)
RETURNS TABLE ("lineNumber" text, "effectiveDatetime" text, "TimeStampOffset" integer, scanned integer,
               "ScanTime" timestamp, "palletNumber" text, "ManualScan" integer)
LANGUAGE sql STABLE AS $$
    SELECT v."lineNumber", v."effectiveDatetime", v."TimeStampOffset", v.scanned, v."ScanTime", v."palletNumber", v."ManualScan"
    FROM vwcardinalorderitem v
    WHERE v.orderid = spGetCardinalOrderItemActivityData.orderid
    ORDER BY v.pkid;
$$;

CREATE FUNCTION spGetCardinalServiceOrderData(orderid integer)
RETURNS TABLE ("lineNumber" text, description text, "fullASNBarcode" text, invoices text, scanned integer,
               "ScanTime" timestamp, "palletNumber" text, "ManualScan" integer, "ParcelStatusCode" text,
               "ParcelStatusComment" text, "POD" text, "SignatureImage" text, "StopStatusCode" text,
               "StopStatusComment" text, "CompletedTime" text, "TimeStampOffset" integer)
LANGUAGE sql STABLE AS $$
    SELECT v."lineNumber", v.description, v."fullASNBarcode", v.invoices, v.scanned, v."ScanTime", v."palletNumber",
           v."ManualScan", v."ParcelStatusCode", v."ParcelStatusComment", v."POD", v."SignatureImage",
           v."StopStatusCode", v."StopStatusComment", v."CompletedTime", v."TimeStampOffset"
    FROM vwcardinalorderitem v
    WHERE v.orderid = spGetCardinalServiceOrderData.orderid
    ORDER BY v.pkid;
$$;

-- VelveTia: a route stop (the queue entry's OrderID), the times its events (R receive, P pickup,
-- D deliver) were completed, and the packages handled at it.
CREATE TABLE tblvelvetiastop
(
    orderroutestopid integer PRIMARY KEY,
    job_id text,
    route_id text,
    location_id text
);

CREATE TABLE tblvelvetiastopevent
(
    orderroutestopid integer NOT NULL REFERENCES tblvelvetiastop (orderroutestopid),
    event varchar(10) NOT NULL,
    completedtime timestamp NOT NULL,
    pod text,
    PRIMARY KEY (orderroutestopid, event)
);

CREATE TABLE tblvelvetiapackage
(
    pkid serial PRIMARY KEY,
    orderroutestopid integer NOT NULL REFERENCES tblvelvetiastop (orderroutestopid),
    scan_code text,
    pkgtype text,
    tote_pu text,
    tote_del text
);

-- One row per package of the stop once the event has been completed; none before.
CREATE FUNCTION spGetVelveTiaData(orderroutestopid integer, event varchar DEFAULT NULL)
RETURNS TABLE (job_id text, "Event" varchar, scan_code text, "Route_id" text, "CompletedTime" timestamp,
               "Location_id" text, "POD" text, "Tote_PU" text, "Tote_Del" text, "PkgType" text)
LANGUAGE sql STABLE AS $$
    SELECT s.job_id, e.event, p.scan_code, s.route_id, e.completedtime, s.location_id, e.pod,
           p.tote_pu, p.tote_del, p.pkgtype
    FROM tblvelvetiastop s
    JOIN tblvelvetiastopevent e ON e.orderroutestopid = s.orderroutestopid
    JOIN tblvelvetiapackage p ON p.orderroutestopid = s.orderroutestopid
    WHERE s.orderroutestopid = spGetVelveTiaData.orderroutestopid
      AND e.event = spGetVelveTiaData.event
    ORDER BY p.pkid;
$$;

-- EDI: an export procedure for the GenericDelimitedExport configurations (StoredProcedure /
-- ReportSP): the lines of a Cardinal order, one row per item.
CREATE FUNCTION spGetOrderLineExport(orderid integer)
RETURNS TABLE ("OrderID" integer, linenumber text, description text, scanned integer, scantime timestamp)
LANGUAGE sql STABLE AS $$
    SELECT i.orderid, i.linenumber, i.description, i.scanned, i.scantime
    FROM tblcardinalorderitem i
    WHERE i.orderid = spGetOrderLineExport.orderid
    ORDER BY i.pkid;
$$;

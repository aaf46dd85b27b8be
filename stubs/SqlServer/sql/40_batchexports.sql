-- Stand-in for SQL Server: deliveries and their signatures for the batch exports (SynoLin, generic delimited).

-- Delivered items, by customer and post date.
CREATE TABLE tbldelivery
(
    pkid serial PRIMARY KEY,
    custid text NOT NULL,
    postdate date NOT NULL DEFAULT current_date,
    trackingnumber text NOT NULL,
    deliveredtime timestamp NOT NULL DEFAULT localtimestamp,
    pod text
);

-- Signatures (SVG text) taken at delivery; PKID is numeric(18,2), so it reads as "12.00".
CREATE SEQUENCE tbldeliverysignature_pkid_seq;
CREATE TABLE tbldeliverysignature
(
    pkid numeric(18,2) PRIMARY KEY DEFAULT nextval('tbldeliverysignature_pkid_seq'),
    deliveryid integer NOT NULL REFERENCES tbldelivery (pkid),
    signature text
);

-- One row per SynoLin export run, and the deliveries it exported.
CREATE TABLE tblsynolinexportaudit
(
    auditid serial PRIMARY KEY,
    scheduleid integer,
    custid text,
    postdate date,
    requiresigs boolean,
    exportedat timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE tblsynolinexportauditdelivery
(
    auditid integer NOT NULL REFERENCES tblsynolinexportaudit (auditid),
    deliveryid integer NOT NULL REFERENCES tbldelivery (pkid),
    PRIMARY KEY (auditid, deliveryid)
);

-- The customer's deliveries posted on @PostDate (with @RequireSigs = '1' only the signed ones),
-- recorded under a new audit: result set 1 the POD lines (Export:
-- tracking|yyyyMMddHHmmss delivered|POD), result set 2 the AuditID.
CREATE FUNCTION spXS_SynoLinExport(postdate timestamp DEFAULT NULL, custid text DEFAULT NULL,
                                   requiresigs varchar DEFAULT NULL, scheduleid integer DEFAULT NULL)
RETURNS SETOF refcursor
LANGUAGE plpgsql AS $$
DECLARE
    newauditid integer;
    lines refcursor;
    audit refcursor;
BEGIN
    INSERT INTO tblsynolinexportaudit (scheduleid, custid, postdate, requiresigs)
    VALUES (spXS_SynoLinExport.scheduleid, spXS_SynoLinExport.custid, spXS_SynoLinExport.postdate::date,
            spXS_SynoLinExport.requiresigs = '1')
    RETURNING tblsynolinexportaudit.auditid INTO newauditid;

    INSERT INTO tblsynolinexportauditdelivery (auditid, deliveryid)
    SELECT newauditid, d.pkid
    FROM tbldelivery d
    WHERE d.custid = spXS_SynoLinExport.custid AND d.postdate = spXS_SynoLinExport.postdate::date
      AND (spXS_SynoLinExport.requiresigs IS DISTINCT FROM '1'
           OR EXISTS (SELECT 1 FROM tbldeliverysignature s WHERE s.deliveryid = d.pkid AND s.signature <> ''));

    OPEN lines FOR
        SELECT d.trackingnumber || '|' || to_char(d.deliveredtime, 'YYYYMMDDHH24MISS') || '|' || coalesce(d.pod, '') AS export
        FROM tblsynolinexportauditdelivery a
        JOIN tbldelivery d ON d.pkid = a.deliveryid
        WHERE a.auditid = newauditid
        ORDER BY d.pkid;
    RETURN NEXT lines;
    OPEN audit FOR SELECT newauditid AS auditid;
    RETURN NEXT audit;
END;
$$;

-- The signatures of the deliveries an export run recorded.
CREATE FUNCTION spXS_SynoLinExport_Signature(auditid integer DEFAULT NULL)
RETURNS TABLE (signature text, pkid numeric)
LANGUAGE sql STABLE AS $$
    SELECT s.signature, s.pkid
    FROM tblsynolinexportauditdelivery a
    JOIN tbldeliverysignature s ON s.deliveryid = a.deliveryid
    WHERE a.auditid = spXS_SynoLinExport_Signature.auditid
    ORDER BY s.pkid;
$$;

-- A data procedure a generic delimited export task can name (DataStoredProcedure): the
-- customer's deliveries posted on @PostDate (only the signed ones when @RequireSigs); the column
-- Customer can serve as OutputFileNameDataField.
CREATE FUNCTION spXS_GenericDeliveryExport(postdate timestamp DEFAULT NULL, custid text DEFAULT NULL,
                                           requiresigs boolean DEFAULT NULL)
RETURNS TABLE (customer text, trackingnumber text, deliveredtime text, pod text)
LANGUAGE sql STABLE AS $$
    SELECT d.custid, d.trackingnumber, to_char(d.deliveredtime, 'YYYY-MM-DD HH24:MI:SS'), coalesce(d.pod, '')
    FROM tbldelivery d
    WHERE d.custid = spXS_GenericDeliveryExport.custid AND d.postdate = spXS_GenericDeliveryExport.postdate::date
      AND (NOT coalesce(spXS_GenericDeliveryExport.requiresigs, false)
           OR EXISTS (SELECT 1 FROM tbldeliverysignature s WHERE s.deliveryid = d.pkid AND s.signature <> ''))
    ORDER BY d.pkid;
$$;

-- Its signature procedure (SignatureStoredProcedure): the signatures of today's deliveries, of
-- customer @CustID when given.
CREATE FUNCTION spXS_GenericDeliverySignatures(custid text DEFAULT NULL)
RETURNS TABLE (signature text, pkid numeric)
LANGUAGE sql STABLE AS $$
    SELECT s.signature, s.pkid
    FROM tbldeliverysignature s
    JOIN tbldelivery d ON d.pkid = s.deliveryid
    WHERE d.postdate = current_date
      AND (spXS_GenericDeliverySignatures.custid IS NULL OR d.custid = spXS_GenericDeliverySignatures.custid)
    ORDER BY s.pkid;
$$;

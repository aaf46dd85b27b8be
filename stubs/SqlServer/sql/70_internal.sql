-- Stand-in for SQL Server: the internal processors' tables and procedures (audit trail, post process, push notifications, status alerts, subscriptions).
-- Queue procedures select and delete rows; the host's own business procedures only record their calls in tblprocedurecall.

-- Calls of the host's business procedures, with their arguments.
CREATE TABLE tblprocedurecall (
    pkid serial PRIMARY KEY,
    procedurename text NOT NULL,
    orderid numeric,
    triggertype text,
    postprocessqueueid text,
    calledwhen timestamp NOT NULL DEFAULT localtimestamp
);

-- ---------------------------------------------------------------- audit trail
CREATE TABLE tblaudittrailqueue (
    pkid serial PRIMARY KEY,
    tablepkid numeric,
    tablename text,
    updatetime timestamp NOT NULL DEFAULT localtimestamp,
    deletedxml text,
    insertedxml text
);

CREATE TABLE tblaudittrail (
    pkid serial PRIMARY KEY,
    orderid numeric,
    tablename text,
    fieldname text,
    oldvalue text,
    newvalue text,
    updatedby text,
    updatedwhen timestamp NOT NULL DEFAULT localtimestamp
);

CREATE FUNCTION spgetaudittrailqueue()
RETURNS TABLE (pkid integer, tablepkid numeric, tablename text, updatetime timestamp, deletedxml text, insertedxml text)
LANGUAGE sql AS $$
    SELECT q.pkid, q.tablepkid, q.tablename, q.updatetime, q.deletedxml, q.insertedxml
    FROM tblaudittrailqueue q ORDER BY q.pkid;
$$;

CREATE FUNCTION spinsertaudittrail(orderid numeric DEFAULT NULL, tablename text DEFAULT NULL,
    fieldname text DEFAULT NULL, oldvalue text DEFAULT NULL, newvalue text DEFAULT NULL, updatedby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblaudittrail (orderid, tablename, fieldname, oldvalue, newvalue, updatedby)
    VALUES (orderid, tablename, fieldname, oldvalue, newvalue, updatedby);
$$;

CREATE FUNCTION spdeleteaudittrailqueue(pkid text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    DELETE FROM tblaudittrailqueue q WHERE q.pkid = spdeleteaudittrailqueue.pkid::integer;
$$;

-- ---------------------------------------------------------------- post process
CREATE TABLE tblpostprocessqueue (
    pkid serial PRIMARY KEY,
    tablepkid numeric,
    tablename text,
    updatetime timestamp NOT NULL DEFAULT localtimestamp,
    deletedxml text,
    insertedxml text
);

-- Orders on the dispatch board (kept by the host's spUpdateActiveOrders_* procedures).
CREATE TABLE tblactiveorders (
    orderid numeric PRIMARY KEY
);

CREATE TABLE tblorderdrivers (
    pkid serial PRIMARY KEY,
    orderid numeric NOT NULL,
    driverid integer,
    createdwhen timestamp
);

-- Mobile-app logins: AuthenticationData is the device's JSON (PushToken, DeviceType, AppVersion).
CREATE TABLE tblws_authenticatedusers (
    pkid serial PRIMARY KEY,
    userid integer NOT NULL,
    workerid integer,
    authenticationdata text,
    expirationtime timestamp
);

CREATE FUNCTION spgetpostprocessqueue()
RETURNS TABLE (pkid integer, tablepkid numeric, tablename text, updatetime timestamp, deletedxml text, insertedxml text)
LANGUAGE sql AS $$
    SELECT q.pkid, q.tablepkid, q.tablename, q.updatetime, q.deletedxml, q.insertedxml
    FROM tblpostprocessqueue q ORDER BY q.pkid;
$$;

CREATE FUNCTION spdeletepostprocessqueue(pkid integer DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    DELETE FROM tblpostprocessqueue q WHERE q.pkid = spdeletepostprocessqueue.pkid;
$$;

CREATE FUNCTION func_is_active_order(pkid numeric)
RETURNS boolean LANGUAGE sql AS $$
    SELECT EXISTS (SELECT 1 FROM tblactiveorders a WHERE a.orderid = func_is_active_order.pkid);
$$;

CREATE FUNCTION spgetorderdrivers(orderid numeric DEFAULT NULL)
RETURNS TABLE (driverid integer, createdwhen timestamp)
LANGUAGE sql AS $$
    SELECT d.driverid, d.createdwhen FROM tblorderdrivers d WHERE d.orderid = spgetorderdrivers.orderid ORDER BY d.pkid;
$$;

CREATE FUNCTION spxs_getwsauthenticationrecordbyuserid(workerid integer DEFAULT NULL)
RETURNS TABLE (userid integer, authenticationdata text)
LANGUAGE sql AS $$
    SELECT u.userid, u.authenticationdata FROM tblws_authenticatedusers u
    WHERE u.workerid = spxs_getwsauthenticationrecordbyuserid.workerid ORDER BY u.pkid;
$$;

CREATE FUNCTION spdeletedriverauthenticationtoken(workerid integer DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    DELETE FROM tblws_authenticatedusers u WHERE u.workerid = spdeletedriverauthenticationtoken.workerid;
$$;

-- The host's follow-up procedures of the table triggers: each records its call.
DO $$
DECLARE
    proc text;
BEGIN
    FOREACH proc IN ARRAY ARRAY['spOrder_AutoAssignRoutes', 'spUpdateOrderParent', 'spOrder_AddCustomerCaller',
        'spUpdateActiveOrders_Zones', 'spUpdateActiveOrders_tblOrder', 'spUpdateCustOrdered', 'spUpdateOrderRouteStop_tblOrder',
        'spUpdateRouteStopFromOnDemandOrder', 'spUpdateDriverStatus_tblOrderStatus', 'spSetChildFleet_tblOrderStatus',
        'spRemoveRejectedDriver_tblOrderStatus']
    LOOP
        EXECUTE format($f$
            CREATE FUNCTION %s(orderid numeric DEFAULT NULL, triggertype text DEFAULT NULL, postprocessqueueid text DEFAULT NULL)
            RETURNS void LANGUAGE sql AS $b$
                INSERT INTO tblprocedurecall (procedurename, orderid, triggertype, postprocessqueueid)
                VALUES (%L, orderid, triggertype, postprocessqueueid);
            $b$;$f$, lower(proc), proc);
    END LOOP;
END;
$$;

-- ---------------------------------------------------------------- push notifications
-- Which (entity type, action) each user was last sent, for spGetPushNotificationsRegistration's
-- SECONDSFROMLASTMESSAGE.
CREATE TABLE tblpushnotificationsent (
    pkid serial PRIMARY KEY,
    userid integer NOT NULL,
    entitytype text,
    entityaction text,
    sentwhen timestamp NOT NULL DEFAULT localtimestamp
);

CREATE FUNCTION spinsertqueuepushnotifications(orderroutestopspkid numeric DEFAULT NULL, actiontype integer DEFAULT NULL,
    contenttype text DEFAULT NULL, data text DEFAULT NULL, beginprocessingtime timestamp DEFAULT NULL,
    remoteusername text DEFAULT NULL, url text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblqueue (orderid, actiontype, contenttype, data, beginprocessingtime, remoteusername, url)
    VALUES (orderroutestopspkid, actiontype, contenttype, data, coalesce(beginprocessingtime, localtimestamp), remoteusername, url);
$$;

-- The logins of the driver the notification is for, leaving out drivers already sent the same
-- entity type and action in the last SECONDSFROMLASTMESSAGE seconds.
CREATE FUNCTION spgetpushnotificationsregistration(pkid text DEFAULT NULL, driver_id text DEFAULT NULL,
    secondsfromlastmessage integer DEFAULT NULL, entity_type text DEFAULT NULL, entity_action text DEFAULT NULL)
RETURNS TABLE (userid integer, authenticationdata text, expirationtime timestamp)
LANGUAGE sql AS $$
    SELECT u.userid, u.authenticationdata, u.expirationtime
    FROM tblws_authenticatedusers u
    WHERE u.userid::text = driver_id
      AND NOT EXISTS (SELECT 1 FROM tblpushnotificationsent s
                      WHERE s.userid = u.userid AND s.entitytype = entity_type AND s.entityaction = entity_action
                        AND s.sentwhen > localtimestamp - make_interval(secs => coalesce(secondsfromlastmessage, 0)))
    ORDER BY u.pkid;
$$;

CREATE FUNCTION spupdatepushnotificationsent(userids text DEFAULT NULL, entity_type text DEFAULT NULL, entity_action text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblpushnotificationsent (userid, entitytype, entityaction)
    SELECT trim(id)::integer, entity_type, entity_action
    FROM unnest(string_to_array(userids, ',')) AS id WHERE trim(id) <> '';
$$;

-- ---------------------------------------------------------------- status alerts
CREATE TABLE tblorder (
    pkid numeric PRIMARY KEY,
    customername text,
    reference text,
    originname text,
    destname text,
    postdate timestamp,
    podrequired boolean NOT NULL DEFAULT false,
    pod text,
    delivered timestamp,
    emailpod text
);

CREATE TABLE tblorderroutestops (
    pkid integer PRIMARY KEY,
    orderid numeric,
    name text,
    address text,
    city text,
    state text,
    zip text,
    arrivaltime timestamp,
    completedtime timestamp,
    postdate timestamp,
    emailpod text
);

CREATE TABLE tblinetuser (
    userid text PRIMARY KEY,
    password text,
    name text,
    email text
);

-- Postal code to time zone (a PostgreSQL zone name).
CREATE TABLE tblpostalcodetimezone (
    postalcode text PRIMARY KEY,
    timezone text NOT NULL
);

-- Message formats per EmailConfirmationType; placeholders are [Name] or [<max length>Name].
CREATE TABLE tblmessageformat (
    pkid serial PRIMARY KEY,
    emailconfirmationtype integer NOT NULL,
    subject text,
    messageformat text,
    messagedateformat text,
    returnemailname text,
    returnemailaddress text,
    ccaddress text,
    executesp boolean,
    executesqltext text,
    reportformatid text
);

CREATE TABLE tblsignature (
    type integer NOT NULL,
    pkid numeric NOT NULL,
    signature text,
    PRIMARY KEY (type, pkid)
);

CREATE TABLE tblordernotes (
    pkid serial PRIMARY KEY,
    orderid numeric NOT NULL,
    note text,
    includeinemail boolean
);

CREATE TABLE tblorderitems (
    pkid serial PRIMARY KEY,
    orderid numeric NOT NULL,
    description text,
    price numeric(18, 2)
);

CREATE FUNCTION spgetpostedroutestop(pkid numeric DEFAULT NULL)
RETURNS SETOF tblorderroutestops LANGUAGE sql AS $$
    SELECT * FROM tblorderroutestops r WHERE r.pkid = spgetpostedroutestop.pkid;
$$;

CREATE FUNCTION spgetinetuser(userid text DEFAULT NULL, password text DEFAULT NULL)
RETURNS TABLE (name text, email text)
LANGUAGE sql AS $$
    SELECT u.name, u.email FROM tblinetuser u
    WHERE u.userid = spgetinetuser.userid AND (coalesce(spgetinetuser.password, '') = '' OR u.password = spgetinetuser.password);
$$;

CREATE FUNCTION spgetpod(orderid numeric DEFAULT NULL)
RETURNS SETOF tblorder LANGUAGE sql AS $$
    SELECT * FROM tblorder o WHERE o.pkid = spgetpod.orderid;
$$;

CREATE FUNCTION spgetmessageformat(emailconfirmationtype integer DEFAULT NULL, orderid numeric DEFAULT NULL,
    routestoppkid integer DEFAULT NULL, inetuserid text DEFAULT NULL)
RETURNS TABLE (subject text, messageformat text, messagedateformat text, returnemailname text, returnemailaddress text,
    ccaddress text, executesp boolean, executesqltext text, reportformatid text)
LANGUAGE sql AS $$
    SELECT f.subject, f.messageformat, f.messagedateformat, f.returnemailname, f.returnemailaddress,
           f.ccaddress, f.executesp, f.executesqltext, f.reportformatid
    FROM tblmessageformat f WHERE f.emailconfirmationtype = spgetmessageformat.emailconfirmationtype ORDER BY f.pkid;
$$;

CREATE FUNCTION spgetsignature(type integer DEFAULT NULL, pkid numeric DEFAULT NULL)
RETURNS TABLE (signature text)
LANGUAGE sql AS $$
    SELECT s.signature FROM tblsignature s WHERE s.type = spgetsignature.type AND s.pkid = spgetsignature.pkid;
$$;

CREATE FUNCTION spgetordernotes(orderid numeric DEFAULT NULL)
RETURNS TABLE (note text, includeinemail boolean)
LANGUAGE sql AS $$
    SELECT n.note, n.includeinemail FROM tblordernotes n WHERE n.orderid = spgetordernotes.orderid ORDER BY n.pkid;
$$;

CREATE FUNCTION splistorderitems(orderid numeric DEFAULT NULL)
RETURNS TABLE (description text, price numeric)
LANGUAGE sql AS $$
    SELECT i.description, i.price FROM tblorderitems i WHERE i.orderid = splistorderitems.orderid ORDER BY i.pkid;
$$;

-- The zone of a postal code and its offset in minutes from the server's zone on that date.
CREATE FUNCTION spgettimezoneoffsetbypostalcode(postalcode text DEFAULT NULL, postdate timestamp DEFAULT NULL)
RETURNS TABLE (timezone text, serveroffset integer)
LANGUAGE sql AS $$
    SELECT z.timezone,
           (extract(epoch FROM (postdate::timestamptz AT TIME ZONE z.timezone) - postdate) / 60)::integer
    FROM tblpostalcodetimezone z WHERE z.postalcode = spgettimezoneoffsetbypostalcode.postalcode;
$$;

-- ---------------------------------------------------------------- report subscriptions
-- Saved queries; Prompts marks a query that asks for values when run.
CREATE TABLE tblquerydefinition (
    pkid serial PRIMARY KEY,
    name text,
    sqltext text,
    prompts boolean NOT NULL DEFAULT false
);

-- A subscriber's scheduled run of a saved query (the schedule is a core tblschedule row).
CREATE TABLE tblsubscription (
    pkid serial PRIMARY KEY,
    scheduleid integer NOT NULL REFERENCES tblschedule (pkid),
    querydefinitionid integer REFERENCES tblquerydefinition (pkid),
    email text,
    emailsubject text,
    messageformat text,
    customreportformatid text,
    sendemailnodata boolean NOT NULL DEFAULT false,
    returnemailaddress text,
    returnemailname text
);

-- The recurring tasks of an import/export configuration; -3 are the report subscriptions. PKID is
-- the schedule's ID (spUpdateRecurringTaskNextRun takes it); RunNow is 1 when NextRun has come.
CREATE FUNCTION spGetRecurrenceTasksByPKID(importexportconfigpkid integer DEFAULT NULL)
RETURNS TABLE (pkid integer, runnow integer, prompts integer, querydefinitionid integer, querydefinition text,
    sqltext text, email text, emailsubject text, messageformat text, customreportformatid text,
    sendemailnodata boolean, returnemailaddress text, returnemailname text)
LANGUAGE sql STABLE AS $$
    SELECT s.pkid, (s.nextrun <= localtimestamp)::integer, q.prompts::integer, q.pkid, q.name,
           q.sqltext, b.email, b.emailsubject, b.messageformat, b.customreportformatid,
           b.sendemailnodata, b.returnemailaddress, b.returnemailname
    FROM tblsubscription b
    JOIN tblschedule s ON s.pkid = b.scheduleid
    LEFT JOIN tblquerydefinition q ON q.pkid = b.querydefinitionid
    WHERE spGetRecurrenceTasksByPKID.importexportconfigpkid = -3
    ORDER BY b.pkid;
$$;

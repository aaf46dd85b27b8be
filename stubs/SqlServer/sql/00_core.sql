-- Stand-in for SQL Server: the core tables and procedures (profile, server time, recurring tasks, queue, configs, mail outbox).
--
-- Conventions for every sql/NN_area.sql file (applied in file-name order into each database):
--   * A stored procedure is a function in schema public named like the procedure, unquoted
--     (so lowercased): CREATE FUNCTION spGetFoo(...). The stand-in calls it by named arguments.
--   * Argument names are the caller's parameter names without '@' (case is ignored). Give every
--     argument a caller may leave out DEFAULT NULL. Inside a LANGUAGE sql body, refer to an
--     argument as function_name.argument when a column has the same name.
--   * One result set: RETURNS TABLE(...). Several: RETURNS SETOF refcursor, opening one cursor per
--     set in order. None: RETURNS void. A RETURNS TABLE column may not share a name with an
--     argument (PostgreSQL rejects it); then return SETOF a table or view row type instead.
--   * Column types: the C# casts decide: (int) -> integer, (long) -> bigint, (bool) -> boolean,
--     (decimal) -> numeric, (DateTime) -> timestamp, (double) -> double precision, byte[] -> bytea.
--   * Values come in as parameters; never build SQL from argument text.

CREATE TABLE tblprofile
(
    dbversion text NOT NULL,
    dispatchemail text
);
INSERT INTO tblprofile (dbversion, dispatchemail) VALUES ('7.3.0.12', 'dispatch@example.com');

-- ServerTime is the current time (returned as local time), Offset the UTC offset in minutes,
-- DaylightTimeObserved whether daylight saving time is in force now.
CREATE FUNCTION spGetServerTime()
RETURNS TABLE (servertime timestamptz, "offset" integer, daylighttimeobserved boolean)
LANGUAGE sql STABLE AS $$
    SELECT clock_timestamp(),
           (extract(timezone FROM now()) / 60)::integer,
           extract(timezone FROM now()) > least(
               extract(timezone FROM make_date(extract(year FROM now())::integer, 1, 1)::timestamptz),
               extract(timezone FROM make_date(extract(year FROM now())::integer, 7, 1)::timestamptz));
$$;

-- Import/export configurations: ConfigXML and the plugin export type per ConfigType.
CREATE TABLE tblimportexportconfig
(
    configtype varchar(15) PRIMARY KEY,
    configxml text,
    exporttype integer,
    pluginexporttype text
);

CREATE FUNCTION spGetImportExportConfig(configtype varchar DEFAULT NULL)
RETURNS SETOF tblimportexportconfig
LANGUAGE sql STABLE AS $$
    SELECT c.*
    FROM tblimportexportconfig c
    WHERE spGetImportExportConfig.configtype IS NULL OR c.configtype = spGetImportExportConfig.configtype
    ORDER BY c.configtype;
$$;

CREATE FUNCTION spGetExportType(configtype varchar)
RETURNS SETOF tblimportexportconfig
LANGUAGE sql STABLE AS $$
    SELECT c.*
    FROM tblimportexportconfig c
    WHERE c.configtype = spGetExportType.configtype;
$$;

-- Recurring tasks: a task runs when its schedule's NextRun has come; NextRun then moves on by
-- IntervalMinutes.
CREATE TABLE tblschedule
(
    pkid serial PRIMARY KEY,
    intervalminutes integer NOT NULL DEFAULT 60,
    nextrun timestamp NOT NULL DEFAULT localtimestamp,
    lastrun timestamp,
    lastresult text
);

CREATE TABLE tblrecurringtask
(
    pkid serial PRIMARY KEY,
    taskname text NOT NULL,
    scheduleid integer NOT NULL REFERENCES tblschedule (pkid),
    exporttype integer NOT NULL,
    pluginexporttype text,
    configtype varchar(15),
    active boolean NOT NULL DEFAULT true
);

-- Column 1 is the task's name (the host names its log after it).
CREATE FUNCTION spGetPendingRecurringExports()
RETURNS TABLE (pkid integer, taskname text, scheduleid integer, exporttype integer, pluginexporttype text,
               configtype varchar, configxml text, nextrun timestamp, intervalminutes integer,
               lastresult text, lastrun timestamp)
LANGUAGE sql STABLE AS $$
    SELECT t.pkid, t.taskname, t.scheduleid, t.exporttype, t.pluginexporttype,
           t.configtype, c.configxml, s.nextrun, s.intervalminutes, s.lastresult, s.lastrun
    FROM tblrecurringtask t
    JOIN tblschedule s ON s.pkid = t.scheduleid
    LEFT JOIN tblimportexportconfig c ON c.configtype = t.configtype
    WHERE t.active AND s.nextrun <= localtimestamp
    ORDER BY s.nextrun, t.pkid;
$$;

-- @PKID is the schedule's ID (the host passes row["ScheduleID"]).
CREATE FUNCTION spUpdateRecurringTaskNextRun(pkid integer, lastresult text DEFAULT NULL)
RETURNS void
LANGUAGE sql AS $$
    UPDATE tblschedule s
    SET lastrun = localtimestamp,
        lastresult = spUpdateRecurringTaskNextRun.lastresult,
        nextrun = CASE WHEN s.nextrun > localtimestamp THEN s.nextrun
                       ELSE s.nextrun + make_interval(mins => s.intervalminutes *
                           (floor(extract(epoch FROM localtimestamp - s.nextrun) / 60 / s.intervalminutes)::integer + 1)) END
    WHERE s.pkid = spUpdateRecurringTaskNextRun.pkid;
$$;

-- Records a failed run; NextRun stays, so the task is tried again on the next cycle.
CREATE FUNCTION spUpdateRecurringTask(pkid integer, lastresult text DEFAULT NULL)
RETURNS void
LANGUAGE sql AS $$
    UPDATE tblschedule s
    SET lastrun = localtimestamp,
        lastresult = spUpdateRecurringTask.lastresult
    WHERE s.pkid = spUpdateRecurringTask.pkid;
$$;

-- The export queue.
CREATE TABLE tblqueue
(
    queueid serial PRIMARY KEY,
    orderid integer,
    actiontype integer NOT NULL,
    configtype varchar(15),
    addedtoqueuetime timestamp NOT NULL DEFAULT localtimestamp,
    beginprocessingtime timestamp,
    numattempts integer NOT NULL DEFAULT 0,
    lastattempted timestamp,
    originalattempttime timestamp,
    lastresult text,
    locktime timestamp,
    url text,
    data text,
    contenttype text,
    soapaction text,
    remoteusername text,
    remotepassword text,
    completed boolean NOT NULL DEFAULT false,
    success boolean,
    completedtime timestamp
);

-- A queue entry as the processors read it, with the database's CurrentTime.
CREATE VIEW vwqueueentry AS
    SELECT localtimestamp AS currenttime, q.queueid, q.orderid, q.actiontype, q.configtype,
           q.addedtoqueuetime, q.beginprocessingtime, q.numattempts,
           q.lastattempted, q.originalattempttime, q.lastresult, q.locktime,
           q.url, q.data, q.contenttype, q.soapaction, q.remoteusername, q.remotepassword, q.completed
    FROM tblqueue q;

-- Pending (not completed, not locked in the last 10 minutes) entries, filtered by ConfigType and
-- by a comma list of action types; with LimitByBeginProcessingTime only those whose
-- BeginProcessingTime has come.
CREATE FUNCTION spGetPendingQueueEntries(configtype varchar DEFAULT NULL, actiontypes text DEFAULT NULL,
                                         limitbybeginprocessingtime boolean DEFAULT false)
RETURNS SETOF vwqueueentry
LANGUAGE sql STABLE AS $$
    SELECT q.*
    FROM vwqueueentry q
    WHERE NOT q.completed
      AND (spGetPendingQueueEntries.configtype IS NULL OR q.configtype = spGetPendingQueueEntries.configtype)
      AND (spGetPendingQueueEntries.actiontypes IS NULL OR trim(spGetPendingQueueEntries.actiontypes) = ''
           OR q.actiontype = ANY (regexp_split_to_array(trim(spGetPendingQueueEntries.actiontypes), '\s*,\s*')::integer[]))
      AND (NOT coalesce(spGetPendingQueueEntries.limitbybeginprocessingtime, false)
           OR q.beginprocessingtime IS NULL OR q.beginprocessingtime <= localtimestamp)
      AND (q.locktime IS NULL OR q.locktime < localtimestamp - interval '10 minutes')
    ORDER BY q.queueid;
$$;

-- Sets whichever fields the caller passes; the others keep their values. An ActionType of -1
-- (ConfigurationToMapping, sent by the queue post-processor when it re-maps an entry) becomes the
-- ExportType of the configuration the entry is mapped to.
CREATE FUNCTION spUpdateQueueEntry(queueid integer, lastresult text DEFAULT NULL, lastattempted timestamp DEFAULT NULL,
                                   numattempts integer DEFAULT NULL, originalattempttime timestamp DEFAULT NULL,
                                   locktime timestamp DEFAULT NULL, success boolean DEFAULT NULL,
                                   actiontype integer DEFAULT NULL, configtype varchar DEFAULT NULL)
RETURNS void
LANGUAGE sql AS $$
    UPDATE tblqueue q
    SET lastresult = coalesce(spUpdateQueueEntry.lastresult, q.lastresult),
        lastattempted = coalesce(spUpdateQueueEntry.lastattempted, q.lastattempted),
        numattempts = coalesce(spUpdateQueueEntry.numattempts, q.numattempts),
        originalattempttime = coalesce(spUpdateQueueEntry.originalattempttime, q.originalattempttime),
        locktime = coalesce(spUpdateQueueEntry.locktime, q.locktime),
        success = coalesce(spUpdateQueueEntry.success, q.success),
        actiontype = coalesce(CASE WHEN spUpdateQueueEntry.actiontype = -1
                                   THEN (SELECT c.exporttype FROM tblimportexportconfig c
                                         WHERE c.configtype = coalesce(spUpdateQueueEntry.configtype, q.configtype))
                                   ELSE spUpdateQueueEntry.actiontype END, q.actiontype),
        configtype = coalesce(spUpdateQueueEntry.configtype, q.configtype)
    WHERE q.queueid = spUpdateQueueEntry.queueid;
$$;

CREATE FUNCTION spMarkQueueEntryComplete(queueid integer, success boolean DEFAULT true)
RETURNS void
LANGUAGE sql AS $$
    UPDATE tblqueue q
    SET completed = true,
        success = spMarkQueueEntryComplete.success,
        completedtime = localtimestamp
    WHERE q.queueid = spMarkQueueEntryComplete.queueid;
$$;

-- The mail outbox; attachments arrive only with an attachment.
CREATE TABLE tblmailoutbox
(
    mailid serial PRIMARY KEY,
    returnemailaddress varchar(250),
    returnname varchar(250),
    toemail text NOT NULL,
    subject varchar(250),
    body text,
    ccemailaddress varchar(100),
    attachment bytea,
    attachmentfilename varchar(100),
    addedtime timestamp NOT NULL DEFAULT localtimestamp,
    senttime timestamp
);

CREATE FUNCTION spInsertMailOutbox(returnemailaddress varchar DEFAULT NULL, returnname varchar DEFAULT NULL,
                                   toemail text DEFAULT NULL, subject varchar DEFAULT NULL, body text DEFAULT NULL,
                                   ccemailaddress varchar DEFAULT NULL, attachment bytea DEFAULT NULL,
                                   attachmentfilename varchar DEFAULT NULL)
RETURNS void
LANGUAGE sql AS $$
    INSERT INTO tblmailoutbox (returnemailaddress, returnname, toemail, subject, body, ccemailaddress, attachment, attachmentfilename)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8);
$$;

-- GenericBatchDelimited asks whether a procedure declares a parameter before passing it: one row
-- when procedure @SPName has parameter @SPParam.
CREATE FUNCTION spCheckSPParamExist(spname text, spparam text)
RETURNS TABLE (parameter_name text)
LANGUAGE sql STABLE AS $$
    SELECT '@' || a.name
    FROM pg_proc p
    JOIN pg_namespace n ON n.oid = p.pronamespace
    CROSS JOIN LATERAL unnest(p.proargnames,
        coalesce(p.proargmodes, array_fill('i'::"char", ARRAY[cardinality(p.proargnames)]))) AS a(name, mode)
    WHERE n.nspname = 'public' AND a.mode IN ('i', 'b', 'v')
      AND p.proname = lower(regexp_replace(translate(spCheckSPParamExist.spname, '[]', ''), '^.*\.', ''))
      AND a.name = lower(ltrim(spCheckSPParamExist.spparam, '@'));
$$;

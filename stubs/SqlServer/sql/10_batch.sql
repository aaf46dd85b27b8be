-- Stand-in for the recurring-task tools' and plugin store's part of the XStream SQL Server database.

-- Posting: the posting procedures are the host's own business logic; the stand-in records each call.
CREATE TABLE IF NOT EXISTS tblpostingcall (
    pkid           serial PRIMARY KEY,
    procname       text NOT NULL,
    postdate       timestamp,
    businessunitid integer,
    createdby      text,
    calledwhen     timestamp NOT NULL DEFAULT now()
);

CREATE OR REPLACE FUNCTION sppostcontractsbyday(postdate timestamp DEFAULT NULL, businessunitid integer DEFAULT NULL, createdby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblpostingcall (procname, postdate, businessunitid, createdby)
    VALUES ('spPostContractsByDay', postdate, businessunitid, createdby);
$$;

CREATE OR REPLACE FUNCTION sppostrecurringorders(postdate timestamp DEFAULT NULL, businessunitid integer DEFAULT NULL, createdby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblpostingcall (procname, postdate, businessunitid, createdby)
    VALUES ('spPostRecurringOrders', postdate, businessunitid, createdby);
$$;

-- Plugin store: one row per plugin ID, holding the assembly that declares it.
CREATE TABLE IF NOT EXISTS tblxs_plugin (
    pkid            serial PRIMARY KEY,
    pluginid        text NOT NULL UNIQUE,
    assemblyname    text,
    assemblyversion text,
    assemblybinary  bytea,
    updatedby       text,
    updatedwhen     timestamp NOT NULL DEFAULT now()
);

-- The binary only when IncludeAssembly is set.
CREATE OR REPLACE FUNCTION spxs_getplugin(pluginid text DEFAULT NULL, includeassembly boolean DEFAULT false)
RETURNS TABLE (pkid integer, pluginid text, assemblyname text, assemblyversion text, assemblybinary bytea, updatedwhen timestamp)
LANGUAGE sql AS $$
    SELECT p.pkid, p.pluginid, p.assemblyname, p.assemblyversion,
           CASE WHEN coalesce(spxs_getplugin.includeassembly, false) THEN p.assemblybinary END, p.updatedwhen
    FROM tblxs_plugin p
    WHERE lower(p.pluginid) = lower(spxs_getplugin.pluginid);
$$;

CREATE OR REPLACE FUNCTION spxs_getplugins()
RETURNS TABLE (pkid integer, pluginid text, assemblyname text, assemblyversion text, assemblybinary bytea, updatedwhen timestamp)
LANGUAGE sql AS $$
    SELECT p.pkid, p.pluginid, p.assemblyname, p.assemblyversion, p.assemblybinary, p.updatedwhen
    FROM tblxs_plugin p ORDER BY p.pkid;
$$;

CREATE OR REPLACE FUNCTION spxs_insertplugin(pluginid text DEFAULT NULL, assemblyname text DEFAULT NULL, assemblybinary bytea DEFAULT NULL,
                                             assemblyversion text DEFAULT NULL, updatedby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblxs_plugin (pluginid, assemblyname, assemblyversion, assemblybinary, updatedby)
    VALUES (pluginid, assemblyname, assemblyversion, assemblybinary, updatedby);
$$;

CREATE OR REPLACE FUNCTION spxs_updateplugin(pkid integer DEFAULT NULL, pluginid text DEFAULT NULL, assemblyname text DEFAULT NULL,
                                             assemblybinary bytea DEFAULT NULL, assemblyversion text DEFAULT NULL, updatedby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE tblxs_plugin p
    SET pluginid = spxs_updateplugin.pluginid, assemblyname = spxs_updateplugin.assemblyname,
        assemblybinary = spxs_updateplugin.assemblybinary, assemblyversion = spxs_updateplugin.assemblyversion,
        updatedby = spxs_updateplugin.updatedby, updatedwhen = now()
    WHERE p.pkid = spxs_updateplugin.pkid;
$$;

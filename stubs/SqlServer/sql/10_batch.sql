-- Stand-in for the recurring-task tools' and plugin store's part of the XStream SQL Server database.

-- Posting: the posting procedures are the host's own business logic; the stand-in records each call.
CREATE TABLE tblpostingcall (
    pkid           serial PRIMARY KEY,
    procname       text NOT NULL,
    postdate       timestamp,
    businessunitid integer,
    createdby      text,
    calledwhen     timestamp NOT NULL DEFAULT now()
);

CREATE FUNCTION spPostContractsByDay(postdate timestamp DEFAULT NULL, businessunitid integer DEFAULT NULL, createdby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblpostingcall (procname, postdate, businessunitid, createdby)
    VALUES ('spPostContractsByDay', postdate, businessunitid, createdby);
$$;

CREATE FUNCTION spPostRecurringOrders(postdate timestamp DEFAULT NULL, businessunitid integer DEFAULT NULL, createdby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblpostingcall (procname, postdate, businessunitid, createdby)
    VALUES ('spPostRecurringOrders', postdate, businessunitid, createdby);
$$;

-- Plugin store: one row per plugin ID, holding the assembly that declares it.
CREATE TABLE tblxs_plugin (
    pkid            serial PRIMARY KEY,
    pluginid        text NOT NULL UNIQUE,
    assemblyname    text,
    assemblyversion text,
    assemblybinary  bytea,
    updatedby       text,
    updatedwhen     timestamp NOT NULL DEFAULT now()
);

-- The binary only when IncludeAssembly is set.
CREATE FUNCTION spXS_GetPlugin(pluginid text DEFAULT NULL, includeassembly boolean DEFAULT false)
RETURNS TABLE (pkid integer, assemblyname text, assemblyversion text, assemblybinary bytea, updatedwhen timestamp)
LANGUAGE sql AS $$
    SELECT p.pkid, p.assemblyname, p.assemblyversion,
           CASE WHEN coalesce(spXS_GetPlugin.includeassembly, false) THEN p.assemblybinary END, p.updatedwhen
    FROM tblxs_plugin p
    WHERE lower(p.pluginid) = lower(spXS_GetPlugin.pluginid);
$$;

CREATE FUNCTION spXS_GetPlugins()
RETURNS TABLE (pkid integer, pluginid text, assemblyname text, assemblyversion text, assemblybinary bytea, updatedwhen timestamp)
LANGUAGE sql AS $$
    SELECT p.pkid, p.pluginid, p.assemblyname, p.assemblyversion, p.assemblybinary, p.updatedwhen
    FROM tblxs_plugin p ORDER BY p.pkid;
$$;

CREATE FUNCTION spXS_InsertPlugin(pluginid text DEFAULT NULL, assemblyname text DEFAULT NULL, assemblybinary bytea DEFAULT NULL,
                                             assemblyversion text DEFAULT NULL, updatedby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO tblxs_plugin (pluginid, assemblyname, assemblyversion, assemblybinary, updatedby)
    VALUES (pluginid, assemblyname, assemblyversion, assemblybinary, updatedby);
$$;

CREATE FUNCTION spXS_UpdatePlugin(pkid integer DEFAULT NULL, pluginid text DEFAULT NULL, assemblyname text DEFAULT NULL,
                                             assemblybinary bytea DEFAULT NULL, assemblyversion text DEFAULT NULL, updatedby text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE tblxs_plugin p
    SET pluginid = spXS_UpdatePlugin.pluginid, assemblyname = spXS_UpdatePlugin.assemblyname,
        assemblybinary = spXS_UpdatePlugin.assemblybinary, assemblyversion = spXS_UpdatePlugin.assemblyversion,
        updatedby = spXS_UpdatePlugin.updatedby, updatedwhen = now()
    WHERE p.pkid = spXS_UpdatePlugin.pkid;
$$;

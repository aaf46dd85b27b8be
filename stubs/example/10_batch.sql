-- Example recurring tasks of the tools (StoredProcedure 16, ShellCommand 17, Posting 19, QueuePostProcessor 21) and of the
-- example plugin (ExportType 12, EXAMPLEBATCH), daily, and queue entries for the post-processor and the plugin's queue type.
-- Copy examples/ExamplePlugin/bin/Debug/net48/ExamplePlugin.plugin.dll into the start's Plugins folder first.
INSERT INTO tblimportexportconfig (configtype, configxml, exporttype, pluginexporttype) VALUES
('BTStoredProc', '<appSettings><add key="StoredProcedure" value="EXEC spPostRecurringOrders ''2030-01-01'', 1, ''example''"/></appSettings>', 16, NULL),
('BTShell', '<appSettings><add key="ShellCommand" value="/bin/sh"/><add key="Arguments" value="-c &quot;date &gt;&gt; xstream-shell.txt&quot;"/>
  <add key="WorkingDirectory" value="/tmp"/><add key="Timeout" value="30"/></appSettings>', 17, NULL),
('BTShellNoWd', '<appSettings><add key="ShellCommand" value="/usr/bin/touch"/><add key="Arguments" value="/tmp/xstream-touched"/></appSettings>', 17, NULL),
('BTPosting', '<appSettings><add key="BusinessUnits" value="1,2"/><add key="PostingTypes" value="Routed, OnDemand"/><add key="DayOffset" value="1"/></appSettings>', 19, NULL),
('BTQueuePost', '<appSettings><add key="orders.example.com" value="BTExampleQ"/></appSettings>', 21, NULL),
('BTNoSetting', '<appSettings><add key="PostingTypes" value="Routed"/></appSettings>', 19, NULL),
('BTExampleB', '<appSettings><add key="OutputFile" value="/tmp/xstream-examplebatch.txt"/></appSettings>', 12, 'EXAMPLEBATCH'),
('BTExampleQ', '<appSettings><add key="OutputFile" value="/tmp/xstream-examplequeue.txt"/><add key="RaiseEmailError" value="true"/>
  <add key="ERROREMAILHANDLING_EmailAddressList" value="ops@example.com"/><add key="ERROREMAILHANDLING_FromEmail" value="xstream@example.com"/>
  <add key="ERROREMAILHANDLING_Subject" value="EXAMPLEQUEUE error"/><add key="ERROREMAILHANDLING_Body" value="The example queue plugin reports:"/>
  <add key="ERROREMAILHANDLING_MaxEmails" value="2"/><add key="ERROREMAILHANDLING_SecondsBeforeResending" value="300"/></appSettings>', 12, 'EXAMPLEQUEUE'),
('BTMismatch', '<appSettings/>', 12, 'EXAMPLEBATCH');

WITH s AS (
    INSERT INTO tblschedule (intervalminutes) SELECT 1440 FROM generate_series(1, 7) RETURNING pkid
), n AS (
    SELECT pkid, row_number() OVER (ORDER BY pkid) AS i FROM s
)
INSERT INTO tblrecurringtask (taskname, scheduleid, exporttype, pluginexporttype, configtype)
SELECT (ARRAY['StoredProcedure', 'ShellCommand', 'ShellCommandNoWd', 'Posting', 'QueuePostProcessor', 'PostingNoSetting', 'ExampleBatch'])[i],
       pkid, (ARRAY[16, 17, 17, 19, 21, 19, 12])[i], CASE WHEN i = 7 THEN 'EXAMPLEBATCH' END,
       (ARRAY['BTStoredProc', 'BTShell', 'BTShellNoWd', 'BTPosting', 'BTQueuePost', 'BTNoSetting', 'BTExampleB'])[i]
FROM n;

INSERT INTO tblqueue (actiontype, configtype, url) VALUES
(21, NULL, 'orders.example.com'), (21, NULL, 'other.example.com'),
(12, 'BTExampleQ', NULL), (12, 'BTExampleQ', NULL), (12, 'BTExampleQ', NULL), (12, 'BTMismatch', NULL);

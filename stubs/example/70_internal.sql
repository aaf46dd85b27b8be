-- Example rows for the internal processors: audit trail and post-process queues (order 700), a status alert (route
-- stop 710 departed: mail with the signature, and one with a PDF report), queued stored procedures (ActionType 16,
-- one failing), two due report subscriptions (CSV, PDF), and push notifications (ActionType 23) for an Android
-- driver 801, an iOS driver 802 and driver 803 whose registration has expired (push files: XStream's push-outbox).
INSERT INTO tblorder (pkid, customername, reference, postdate) VALUES
(700, 'Acme', 'REF-700', localtimestamp), (701, 'Acme', 'REF-701', localtimestamp);
INSERT INTO tblcustomreportformat (customreportformatid, reportname, layoutinfo) VALUES
(7001, 'Stop report', '<ActiveReportsLayout Version="3.1" DocumentName="Stop report"><Sections /></ActiveReportsLayout>');

INSERT INTO tblaudittrailqueue (tablepkid, tablename, deletedxml, insertedxml) VALUES
(700, 'tblOrder', '<row PKID="700" Reference="REF-7" Pieces="1" UpdatedBy="jane" UpdatedWhen="1"/>',
                  '<row PKID="700" Reference="REF-700" Pieces="2" UpdatedBy="bob" UpdatedWhen="2"/>'),
(701, 'tblOrder', '', '<row PKID="701" CreatedBy="amy"/>');

-- Order 700 is on the board and was given to driver 9 (no device registered: the push entry completes unsent).
INSERT INTO tblactiveorders VALUES (700);
INSERT INTO tblorderdrivers (orderid, driverid, createdwhen) VALUES (700, 9, localtimestamp);
INSERT INTO tblpostprocessqueue (tablepkid, tablename, deletedxml, insertedxml) VALUES
(700, 'tblOrder', '<row PKID="700" OriginCity="Austin" UpdatedBy="dispatch"/>', '<row PKID="700" OriginCity="Dallas" UpdatedBy="dispatch"/>');

INSERT INTO tblpostalcodetimezone VALUES ('90210', 'America/Los_Angeles') ON CONFLICT DO NOTHING;
INSERT INTO tblorderroutestops (pkid, orderid, name, city, zip, completedtime, postdate, emailpod) VALUES
(710, 700, 'Warehouse', 'Beverly Hills', '90210', localtimestamp, localtimestamp, 'pod@example.com');
INSERT INTO tblordernotes (orderid, note, includeinemail) VALUES (710, 'Gate code 42', true), (710, 'internal', false);
INSERT INTO tblorderitems (orderid, description, price) VALUES (710, 'Base', 12.50), (710, 'Waiting', 4);
INSERT INTO tblsignature VALUES (1, 710, '<svg xmlns="http://www.w3.org/2000/svg" width="200" height="60"><path d="M10 50 C40 0 60 60 90 20 S150 50 190 10" stroke="black" stroke-width="3" fill="none"/></svg>');
INSERT INTO tblmessageformat (emailconfirmationtype, subject, messageformat, messagedateformat, returnemailname, returnemailaddress,
                              executesp, executesqltext, reportformatid) VALUES
(2, 'Stop [9Name] departed', 'Left [CompletedTime] by [Driver]|[OrderNotes]|[ChargesDetail][Signature]', 'mm/dd/yyyy hh:nn',
 'Dispatch', 'dispatch@example.com', NULL, NULL, NULL),
(2, 'Stop report [PKID]', 'The stop report is attached.', 'mm/dd/yyyy', 'Dispatch', 'dispatch@example.com',
 true, 'SELECT name, city, zip FROM tblorderroutestops WHERE pkid = [PKID]', '7001');

INSERT INTO tblqueue (actiontype, data) VALUES
(20, '{"entityType":"RouteStop","entityId":"710","actionType":"Departed","additionalData":{"Driver":"Ann"}}'),
(16, '{"SP_Name":"spUpdatePushNotificationSent","SP_@UserIDs":"41,42","SP_@ENTITY_TYPE":"DRIVER","SP_@ENTITY_ACTION":"LOGOUT"}'),
(16, '{"SP_Name":"spNoSuchProcedure"}');

WITH q AS (
    INSERT INTO tblquerydefinition (name, sqltext) VALUES ('Open orders', 'SELECT pkid, reference FROM tblorder ORDER BY pkid') RETURNING pkid
), s AS (
    INSERT INTO tblschedule (intervalminutes, nextrun) SELECT 60, date_trunc('minute', localtimestamp) - interval '1 minute'
    FROM generate_series(1, 2) RETURNING pkid
)
INSERT INTO tblsubscription (scheduleid, querydefinitionid, email, emailsubject, messageformat, customreportformatid)
SELECT s.pkid, q.pkid, 'sub@example.com', 'Open orders', 'See attached[EmailFindResultsNote]',
       CASE WHEN s.pkid = (SELECT max(pkid) FROM s) THEN '7001' END
FROM s, q;

INSERT INTO tblws_authenticatedusers (userid, workerid, authenticationdata, expirationtime) VALUES
(801, 801, '{"PushToken":"gcm-token-801","DeviceType":"Android","AppVersion":"3.1"}', NULL),
(802, 802, '{"PushToken":"a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90","DeviceType":"iOS","AppVersion":"3.1"}', NULL),
(803, 803, '{"PushToken":"gcm-token-803","DeviceType":"Android"}', localtimestamp - interval '1 hour');
INSERT INTO tblqueue (orderid, actiontype, contenttype, data, remoteusername)
SELECT 701, 23, 'WORKORDER', '{"message":"Workorder 701 was updated","id":"701","entityAction":"UPDATED","entityType":"WORKORDER"}', d
FROM unnest(ARRAY['801', '802', '803']) AS d;

-- Stand-in for SQL Server: report layouts (custom report formats) for ReportGenerator.

-- A report's layout (ActiveReports layout XML; its DocumentName is the report's title).
CREATE TABLE tblcustomreportformat
(
    customreportformatid serial PRIMARY KEY,
    reportname text NOT NULL,
    layoutinfo text NOT NULL
);

CREATE FUNCTION spGetCustomReportFormat(customreportformatid integer DEFAULT NULL)
RETURNS SETOF tblcustomreportformat
LANGUAGE sql STABLE AS $$
    SELECT f.*
    FROM tblcustomreportformat f
    WHERE f.customreportformatid = spGetCustomReportFormat.customreportformatid;
$$;

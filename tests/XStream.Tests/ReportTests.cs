/*
 * Checks ReportGenerator's PDF, TIFF and CSV output for a delivery export procedure. The
 * constructor replaces the RPT customer's deliveries with two known rows and stores a report
 * layout whose DocumentName is the title. The PDF is read back as text through the pdftotext tool,
 * the TIFF is opened as a bitmap, and the CSV is split into lines. Each test matches the rows, the
 * column headers or the title against that output.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using LordeVan.XStream.Library;
using Xunit;

namespace XStream.Tests
{
    [Collection("Database")]
    public class ReportTests
    {
        // The report SQL as the callers send it: procedure, then its arguments.
        private static readonly string[] ReportSql = { "spXS_GenericDeliveryExport", "@PostDate='" + DateTime.Today.ToString("yyyy-MM-dd") + "'", "@CustID='RPT'" };

        private readonly DatabaseFixture db;
        private readonly string reportId;

        public ReportTests(DatabaseFixture db)
        {
            this.db = db;
            db.Use();
            // Signatures are deleted before their deliveries, and the RPT rows left by earlier
            // runs are cleared so each run sees exactly two.
            db.Execute("DELETE FROM tbldeliverysignature WHERE deliveryid IN (SELECT pkid FROM tbldelivery WHERE custid = 'RPT'); DELETE FROM tbldelivery WHERE custid = 'RPT'");
            db.Execute("INSERT INTO tbldelivery (custid, trackingnumber, pod) VALUES ('RPT', 'TRK-1001', 'Ann (front desk)'), ('RPT', 'TRK-1002', 'Bob')");
            // The layout's DocumentName is the title the PDF test looks for.
            reportId = db.Query("INSERT INTO tblcustomreportformat (reportname, layoutinfo) VALUES ('Deliveries', @p0) RETURNING customreportformatid",
                "<ActiveReportsLayout Version=\"3.1\" DocumentName=\"Daily Deliveries\"><Sections /></ActiveReportsLayout>").Rows[0][0].ToString();
        }

        [Fact]
        public void PdfReportShowsTheRows()
        {
            ReportGenerator generator = new ReportGenerator();
            byte[] pdf = generator.RunActiveReportPDF(reportId, ReportSql);
            // A report format that does not exist fails the call; it does not return the last report.
            Assert.ThrowsAny<Exception>(() => generator.RunActiveReportPDF("0", ReportSql));

            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, pdf);
                // -layout keeps the columns on one line each, and "-" sends the text to standard
                // output for the regexes below.
                ProcessStartInfo start = new ProcessStartInfo("pdftotext", "-layout \"" + file + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process pdftotext = Process.Start(start))
                {
                    string text = pdftotext.StandardOutput.ReadToEnd();
                    pdftotext.WaitForExit();
                    Assert.Equal(0, pdftotext.ExitCode);
                    Assert.Contains("Daily Deliveries", text);
                    Assert.Matches(@"customer\s+trackingnumber\s+deliveredtime\s+pod", text);
                    Assert.Matches(@"RPT\s+TRK-1001\s+.*Ann \(front desk\)", text);
                    Assert.Matches(@"RPT\s+TRK-1002\s+.*Bob", text);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TiffReportIsWrittenAtThePath()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tif");
            try
            {
                // The TIFF is both written at the given path and returned, and the test expects
                // the same bytes in both.
                byte[] tiff = new ReportGenerator().RunActiveReportTiff(reportId, ReportSql, file);

                Assert.Equal(File.ReadAllBytes(file), tiff);
                using (Bitmap image = new Bitmap(file))
                {
                    Assert.Equal(ImageFormat.Tiff, image.RawFormat);
                    // A height over 60 pixels shows a rendered page rather than an empty image.
                    Assert.True(image.Height > 60);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CsvHasTheHeaderAndTheRows()
        {
            // TrimEnd drops the final line break, so the split yields one header line and one line
            // per delivery.
            string[] lines = Encoding.UTF8.GetString(new ReportGenerator().GenerateCSV(ReportSql)).TrimEnd().Split(new[] { "\r\n" }, StringSplitOptions.None);

            Assert.Equal(3, lines.Length);
            Assert.Equal("customer,trackingnumber,deliveredtime,pod", lines[0]);
            Assert.Matches(@"^RPT,TRK-1001,\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,Ann \(front desk\)$", lines[1]);
            Assert.StartsWith("RPT,TRK-1002,", lines[2]);
        }
    }
}

/*
 * Turns stored-procedure results into report output. PDF and TIFF are rendered through
 * AR_Provider.Exporter with a layout loaded by format ID from spGetCustomReportFormat; plain CSV
 * is written through CsvHelper. The string-array overloads fetch the data recordset, delegate to
 * the Recordset overloads, and close the recordset afterwards. PDF rendering runs on a
 * BackgroundWorker that shares an ARparams object and an AutoResetEvent with the caller, which
 * waits up to five minutes before failing. TIFF rendering runs on the calling thread and reads the
 * image back from the file the exporter writes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Data;
using System.ComponentModel;
using System.Threading;
using ADODB;
using System.IO;
using LordeVan.Utilities;
using log4net;
using CsvHelper;
using LordeVan.Utilities.Database;

namespace LordeVan.XStream.Library
{
    public class ReportGenerator
    {
        /// <summary>
        /// Data access used both on the calling thread, to fetch report data, and inside Bw_DoWork,
        /// to fetch the layout.
        /// </summary>
        private CxtbllAccess _syradex = null;
        private static readonly ILog _log = LogManager.GetLogger(typeof(ReportGenerator));
        private static ILog Log
        {
            get { return ReportGenerator._log; }
        }

        public ReportGenerator()
        {
            Initialize();
            _syradex = new CxtbllAccess();
        }

        public ReportGenerator(string Connection, string Instance)
        {
            Initialize();
            _syradex = new CxtbllAccess(Connection, Instance);
        }


        private void Initialize()
        {

        }

        /// <summary>
        /// Returns null without rendering when the fetch yields no recordset. In that case the
        /// first array element is logged as the report SQL, so the array must have at least one
        /// element.
        /// </summary>
        public byte[] RunActiveReportPDF(string strCustomReportFormatID, string[] strCustomReportSPParams)
        {
            _log.Info(string.Format("RunActiveReportPDF with strCustomReportSPParams, Entering Method - strCustomReportFormatID: {0}",strCustomReportFormatID));
            Recordset rsReportData = null;
            byte[] pdfBytes = null;

            try
            {
                rsReportData = _syradex.FetchGenericRecordsetSP(strCustomReportSPParams);
                if (rsReportData != null)
                {
                    pdfBytes = RunActiveReportPDF(strCustomReportFormatID, rsReportData);
                }
                else
                {
                    Log.Debug("Report not run, as the recordset was closed/null. Report ID: " + strCustomReportFormatID + ". Report SQL: " + strCustomReportSPParams[0]);
                }

                return pdfBytes;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _log.Info("RunActiveReportPDF Exiting Method");
                // Close can fail on a recordset left mid-edit, so CancelUpdate is tried before a
                // second Close. Any further error is ignored so that cleanup does not replace the
                // method's own result or exception.
                if (rsReportData != null)
                {
                    try
                    {
                        rsReportData.Close();
                    }
                    catch (Exception)
                    {
                        try
                        {
                            rsReportData.CancelUpdate();
                            rsReportData.Close();
                        }
                        catch
                        {

                        }
                    }
                    finally
                    {
                        rsReportData = null;
                    }                    
                }
            }
        }

        /// <summary>
        /// Blocks until the worker finishes or 300000 ms pass, whichever comes first. A timeout
        /// throws with a message naming the report, and a worker failure rethrows the worker's own
        /// exception. Otherwise the rendered bytes are returned.
        /// </summary>
        public byte[] RunActiveReportPDF(string strCustomReportFormatID, Recordset rsReportData)
        {
            BackgroundWorker bw = new BackgroundWorker();
            string lastError = string.Empty;
            Timer timeoutTimer = null;
            try
            {
                _log.Info(string.Format("RunActiveReportPDF with rsReportData, Entering Method - strCustomReportFormatID: {0}", strCustomReportFormatID));
                bw.WorkerSupportsCancellation = true;
                using (AutoResetEvent signal = new AutoResetEvent(false))
                {
                    ARparams param = new ARparams();
                    param.rsReportData = rsReportData;
                    param.strCustomReportFormatID = strCustomReportFormatID;
                    param.Signal = signal;
                    // The connection string is read here on the caller's thread and applied again
                    // inside Bw_DoWork before that thread queries.
                    param.connectionString = CxtbllAccess.getConnectionString();

                    bw.DoWork += new DoWorkEventHandler(Bw_DoWork);
                    bw.RunWorkerAsync(param);

                    // Due after 300000 ms with period Timeout.Infinite, so it fires at most once.
                    // It records the timeout message before setting the signal, so the check after
                    // WaitOne sees it.
                    timeoutTimer = new Timer(new TimerCallback(o =>
                    {                        
                        lastError = string.Format("RunAcitveReportPDF - timedout waiting to generate report: {0} -- PLEASE CHECK THIS REPORT FOR INVALID COMMANDS", strCustomReportFormatID);
                        signal.Set();
                    }), null, 300000, Timeout.Infinite);  // 300000 ms = 5 mins

                    // Released by whichever sets the signal first: the timer or the worker's
                    // finally block.
                    signal.WaitOne();

                    // The timeout is checked before the worker's error, so if both occurred, the
                    // timeout message wins.
                    if (!string.IsNullOrWhiteSpace(lastError))
                        throw new Exception(lastError);
                    if (param.Error != null)
                        throw param.Error;
                    return param.PdfBytes;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _log.Info("RunActiveReportPDF, Exiting Method");
                bw.CancelAsync();
                bw.Dispose();
                // Uses ?. because an exception thrown before the timer is created leaves it null.
                timeoutTimer?.Dispose();
            }
        }

        /// <summary>
        /// Runs on the worker thread. Results and errors travel back only through the ARparams
        /// fields, since no RunWorkerCompleted handler is attached.
        /// </summary>
        private void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            ARparams obj = e.Argument as ARparams;

            AR_Provider.Exporter exporter = null;
            Recordset rsReportFormat = null;

            try
            {
                _log.Info("Bw_DoWork, Entering Method");
                exporter = new AR_Provider.Exporter();
                CxtbllAccess.setConnectionString(obj.connectionString);

                using (DataTable reportFormatDataTable = _syradex.FetchSP("spGetCustomReportFormat", new List<Parameter> { new Parameter("CustomReportFormatID", System.Data.SqlDbType.Int, long.Parse(obj.strCustomReportFormatID)) }).Tables[0])
                {
                    rsReportFormat = DatabaseUtility.RecordsetFromDataTable(reportFormatDataTable);
                    rsReportFormat.MoveFirst();
                    // LayoutInfo is taken from the first row of the format table.
                    string strLayoutInfo = rsReportFormat.Fields["LayoutInfo"].Value;
                    // Rewinds the data so the exporter starts at the first record. The copy into a
                    // local exists because ref needs a variable, not a property.
                    obj.rsReportData.MoveFirst();
                    Recordset rsReportData = obj.rsReportData;
                    obj.PdfBytes = exporter.GenerateReportPdf(ref rsReportData, strLayoutInfo);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // Stored before rethrowing so the waiting caller can rethrow it; the rethrow
                // itself only reaches the BackgroundWorker.
                obj.Error = ex;
                throw;
            }
            finally
            {
                // Set in finally so the caller wakes on success and failure alike, after PdfBytes
                // or Error has been assigned.
                obj.Signal.Set();
                _log.Info("Bw_DoWork, Exiting Method");
                if (rsReportFormat != null)
                {
                    try
                    {
                        rsReportFormat.Close();
                    }
                    catch (Exception)
                    {
                        try
                        {
                            rsReportFormat.CancelUpdate();
                            rsReportFormat.Close();
                        }
                        catch
                        {

                        }
                    }
                    finally
                    {
                        rsReportFormat = null;
                    }                    
                }
                exporter = null;
            }
        }

        /// <summary>
        /// Uses the same fetch, null handling and recordset cleanup as the string-array PDF
        /// overload, but the rendering it calls runs synchronously with no timeout.
        /// </summary>
        public byte[] RunActiveReportTiff(string strCustomReportFormatID, string[] strCustomReportSPParams, string fileName)
        {
            Recordset rsReportData = null;
            byte[] bytes = null;
            try
            {
                _log.Info(string.Format("RunActiveReportTiff, Entering Method with strCustomReportSPParams- strCustomReportFormatID: {0}, fileName: {1}", strCustomReportFormatID,fileName));
                rsReportData = _syradex.FetchGenericRecordsetSP(strCustomReportSPParams);
                if (rsReportData != null)
                {
                    bytes = RunActiveReportTiff(strCustomReportFormatID, rsReportData, fileName);
                }
                else
                {
                    Log.Debug("Report not run, as the recordset was closed/null. Report ID: " + strCustomReportFormatID + ". Report SQL: " + strCustomReportSPParams[0]);
                }

                return bytes;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _log.Info(string.Format("RunActiveReportTiff, Exiting Method"));
                if (rsReportData != null)
                {
                    try
                    {
                        rsReportData.Close();
                    }
                    catch (Exception)
                    {
                        try
                        {
                            rsReportData.CancelUpdate();
                            rsReportData.Close();
                        }
                        catch
                        {

                        }
                    }
                    finally
                    {
                        rsReportData = null;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Runs on the calling thread. fileName is where the exporter writes the image, and the
        /// file's contents are read back as the result.
        /// </summary>
        public byte[] RunActiveReportTiff(string strCustomReportFormatID, Recordset rsReportData, string fileName)
        {
            AR_Provider.Exporter exporter = null;
            Recordset rsReportFormat = null;
            byte[] bytes = null;

            try
            {
                _log.Info(string.Format("RunActiveReportTiff, Entering Method with rsReportData - strCustomReportFormatID: {0}, fileName: {1}", strCustomReportFormatID, fileName));
                exporter = new AR_Provider.Exporter();
                
                using (DataTable reportFormatDataTable = _syradex.FetchSP("spGetCustomReportFormat", new List<Parameter> { new Parameter("CustomReportFormatID",System.Data.SqlDbType.Int, long.Parse(strCustomReportFormatID))} ).Tables[0])
                {
                    rsReportFormat = DatabaseUtility.RecordsetFromDataTable(reportFormatDataTable);
                    string strLayoutInfo = rsReportFormat.Fields["LayoutInfo"].Value;

                    // A false return from the exporter leaves bytes null, which leads to the
                    // exception below, so a successful call never returns null.
                    if (exporter.GenerateReportTiff(ref rsReportData, strLayoutInfo, fileName))
                    {
                        bytes = File.ReadAllBytes(fileName);
                    }

                    if (bytes == null)
                    {
                        throw new Exception("The tiff was not created");
                    }
                }
                

                return bytes;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _log.Info(string.Format("RunActiveReportTiff, Exiting Method"));
                if (rsReportFormat != null)
                {
                    try
                    {
                        rsReportFormat.Close();
                    }
                    catch (Exception)
                    {

                        try
                        {
                            rsReportFormat.CancelUpdate();
                            rsReportFormat.Close();
                        }
                        catch
                        {

                        }
                    }
                    finally
                    {
                        rsReportFormat = null;
                    }

                }
                exporter = null;
            }
        }

        public byte[] GenerateCSV(string[] strCustomReportSPParams)
        {
            byte[] bytes = null;

            try
            {
                _log.Info("GenerateCSV, Entering Method");
                using (DataTable dt = _syradex.FetchGenericDataTableSP(strCustomReportSPParams))
                {   using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (TextWriter writer = new StreamWriter(memoryStream))
                        {
                            using (CsvWriter csv = new CsvWriter(writer))
                            {
                                // One header line of column names comes first, then one line per
                                // row in column order. An empty table still yields the header
                                // line.
                                foreach (DataColumn dc in dt.Columns)
                                    csv.WriteField(dc.ColumnName);
                                csv.NextRecord();

                                foreach (DataRow dr in dt.Rows)
                                {
                                    for (int i = 0; i < dt.Columns.Count; i++)
                                    {
                                        csv.WriteField(dr[i]);
                                    }
                                    csv.NextRecord();
                                }
                            }
                        }

                        // Read after the writers are disposed, which flushes their buffers into
                        // the stream. MemoryStream.ToArray still works once the stream is closed.
                        bytes = memoryStream.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _log.Info("GenerateCSV, Exiting Method");
            }

            return bytes;
        }
    }

    /// <summary>
    /// Carries inputs from RunActiveReportPDF to Bw_DoWork, and carries PdfBytes or Error back. The
    /// caller reads these outputs only after Signal is set.
    /// </summary>
    public class ARparams
    {
        public Recordset rsReportData { get; set; }
        public string strCustomReportFormatID { get; set; }
        public AutoResetEvent Signal { get; set; }
        public string connectionString { get; set; }
        public byte[] PdfBytes { get; set; }
        public Exception Error { get; set; }
    }
}

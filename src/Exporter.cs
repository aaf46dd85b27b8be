/*
 * Pulls pending queue entries for one configuration type from the database and sends each entry
 * that is due to a handler chosen by its action type. The handler exports the entry through a
 * HostContact subclass, a queue plugin or an HTTP processor. Most handlers follow one order: load
 * settings for the entry's ConfigType, ask CheckHostAttemptTiers whether the retry delay has
 * passed, stamp the first attempt with MarkOriginalAttempt, run the export, then record the
 * outcome with CompleteQueueEntryProcessing. An empty result string means success. Any other
 * string is stored as the last result and raises the attempt count, which pushes the entry into a
 * later, usually slower retry tier on later passes. All handlers share the one database access
 * object created in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using log4net;
using log4net.Config;
using System.Configuration;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Class that handles exporting queued events to an external source.
    /// </summary>
    public class Exporter
    {
        /// <summary>
        /// One logger shared by every Exporter instance, named after the class type.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(LordeVan.XStream.Library.Exporter));
        /// <summary>
        /// Created once per Exporter and reused for every stored procedure call made while
        /// exporting, including the writes that record each entry's outcome.
        /// </summary>
        private CxtbllAccess objSyradexBll;
        #region Properties
        /// <summary>
        /// Instance accessor over the static logger; within this class it is read only by the error
        /// path of PluginExportQueue.
        /// </summary>
        private ILog Log
        {
            get { return _log; }
        }
        #endregion
        /// <summary>
        /// Constructor for the Exporter.
        /// </summary>
        public Exporter()
        {
            _log.Debug("Exporter constructor begin.");
            objSyradexBll = new CxtbllAccess(); ;
            _log.Debug("Exporter constructor complete.");
        }

        /// <summary>
        /// Entry point that takes an untyped state object, so it can be handed to a thread or
        /// callback. It expects an object array holding the SQL instance name, the config type and
        /// a PluginErrorEmailController, in that order. A non-array is logged as an error and
        /// ignored.
        /// </summary>
        public void ExportData(Object objInstanceParameter)
        {
            try
            {

                // Only the array shape is checked here. A shorter array or elements of the wrong
                // type throw in the casts below and end up in the catch block, which just logs.
                if (objInstanceParameter.GetType().IsArray)
                {
                    object[] myretvalues = (object[])objInstanceParameter;
                    String[] sInstance = new String[2] { (String)myretvalues[0], (String)myretvalues[1] };
                    PluginErrorEmailController em = (PluginErrorEmailController)myretvalues[2];

                    _log.Debug(string.Format("{0} ExportData myretvalues[0]={1}, myretvalues[1]={2}",
                        Thread.CurrentThread.Name,
                        sInstance[0].ToString(),
                        sInstance[1].ToString()
                        ));

                    // Assigned on the CxtbllAccess type itself before the export runs.
                    // CompleteQueueEntryProcessing reads the same value back when it writes
                    // failure text to the event log.
                    CxtbllAccess.Instance = sInstance[0].ToString();
                    // Disposing the token returned by Push pops the name again, so only log lines
                    // written during this export carry the instance name in their NDC.
                    using (log4net.NDC.Push(CxtbllAccess.Instance))
                    {
                        ExportData(sInstance[1].ToString(), em);
                    }
                }
                else
                {
                    string strMsg = string.Format("{0} ExportData expected array of strings. Received {1}.",
                                Thread.CurrentThread.Name,
                                objInstanceParameter.GetType().ToString());
                    Exception ex = new Exception(strMsg);
                    _log.Error(ex);
                    return;
                }

            }
            catch (Exception ex)
            {
                _log.Error("Unhandled exception in Exporter.ExportData().", ex);
            }


        }
        /// <summary>
        /// Runs one pass for a config type: spGetPendingQueueEntries supplies the rows, and they
        /// are handled one by one in the order returned. em is optional and reaches only plugin
        /// entries. An exception outside a handler, such as an unparsable time or action type, ends
        /// the rest of the pass and is only logged.
        /// </summary>
        public void ExportData(string ConfigType,PluginErrorEmailController em=null)
        {
            _log.Debug(string.Format("{0} Exporter.ExportData({1}) start.", Thread.CurrentThread.Name, ConfigType));
            try
            {
                // ConfigType is sent as VarChar of length 15, and only the first result set is
                // used.
                DataTable objTable = objSyradexBll.FetchSP("spGetPendingQueueEntries",
                                new List<Parameter> { new Parameter("ConfigType", SqlDbType.VarChar, ConfigType, 15) }
                                ).Tables[0];
                if (objTable != null)
                {
                    if (objTable.Rows != null)
                    {

                        foreach (DataRow row in objTable.Rows)
                        {
                            // Missing times fall back in a chain: CurrentTime falls back to
                            // SyradexNow, BeginProcessingTime to CurrentTime, and AddedToQueueTime
                            // to BeginProcessingTime. If only CurrentTime is set, at 10:00, all
                            // three become 10:00 and the row is due at once.
                            DateTime dtCurrentTime;
                            if (!row.IsNull("CurrentTime"))
                            {
                                dtCurrentTime = DateTime.Parse(row["CurrentTime"].ToString());
                            }
                            else
                            {
                                dtCurrentTime = GeneralUtility.SyradexNow();
                            }

                            DateTime dtBeginProcessingTime;
                            if (!row.IsNull("BeginProcessingTime"))
                            {
                                dtBeginProcessingTime = DateTime.Parse(row["BeginProcessingTime"].ToString());
                            }
                            else
                            {
                                dtBeginProcessingTime = dtCurrentTime;
                            }

                            DateTime dtAddedToQueueTime;
                            if (!row.IsNull("AddedToQueueTime"))
                            {
                                dtAddedToQueueTime = DateTime.Parse(row["AddedToQueueTime"].ToString());
                            }
                            else
                            {
                                dtAddedToQueueTime = dtBeginProcessingTime;
                            }


                            // ActionType is read as text and parsed to the enum. The next
                            // condition runs a row only if its begin time has been reached and it
                            // has a ConfigType. HTTP post entries run regardless of both. For
                            // example, a begin time of 10:05 read at a current time of 10:00 is
                            // skipped on this pass.
                            ActionTypes actionType = (ActionTypes)int.Parse(row["ActionType"].ToString());
                            //Make sure we only run this if it's ready to be exported.
                            if ((dtCurrentTime >= dtBeginProcessingTime &&
                                   (!row.IsNull("ConfigType"))) ||
                                 (actionType == ActionTypes.QueueHttpPostProcessor))
                            {

                                _log.Debug(string.Format("Exporter.ExportData ActionType={0}", row["ActionType"].ToString()));
                                switch (actionType)
                                {
                                    case ActionTypes.CardinalReceive:
                                        CardinalOrderItemActivityUpdate("Receive", row);
                                        break;
                                    case ActionTypes.CardinalLoad:
                                        CardinalOrderItemActivityUpdate("Load", row);
                                        break;
                                    case ActionTypes.CardinalDeliver:
                                        CardinalServiceOrdersUpdate(row);
                                        break;
                                    case ActionTypes.VelveTiaReceive:
                                        _log.Debug("Exporter.ExportData Case=8.");
                                        _log.Debug("Exporter.ExportData dtEventCompleted=" + dtAddedToQueueTime.ToString() + ".");
                                        // VelveTia handlers receive a one-letter scan code (R, P
                                        // or D) and use the time the entry was added to the queue
                                        // as the event completion time.
                                        VelveTiaUpdate("R", dtAddedToQueueTime, row);
                                        _log.Debug("Exporter.ExportData VelveTiaUpdateCompleted.");

                                        break;
                                    case ActionTypes.VelveTiaPickup:
                                        VelveTiaUpdate("P", dtAddedToQueueTime, row);
                                        break;
                                    case ActionTypes.VelveTiaDeliver:
                                        VelveTiaUpdate("D", dtAddedToQueueTime, row);
                                        break;
                                    case ActionTypes.GenericDelimitedExport:
                                        // The EDI export uses the queue-added time both as the
                                        // event time and as the source of its output file names.
                                        EdiUpdate(dtAddedToQueueTime, row);
                                        break;
                                    case ActionTypes.Plugin:
                                        // Only plugin entries receive the error email controller.
                                        PluginExportQueue(row, em);
                                        break;
                                    case ActionTypes.QueueHttpPostProcessor:
                                        HttpPost(row);
                                        break;
                                    // Nothing is written back for an unrecognized action type, so
                                    // its queue row is left exactly as fetched.
                                    default:
                                        _log.Debug("Exporter.ExportData ActionType not recognized.");
                                        break;
                                }
                            }
                        }
                    }
                    // Disposed only after every row has been handled; an exception during the loop
                    // skips this call.
                    objTable.Dispose();
                }
            }
            catch (Exception x)
            {
                _log.Error("Error in Exporter.ExportData.", x);
            }
        }

        /// <summary>
        /// Finds the plugin id for the entry's ConfigType through spGetExportType and loads the
        /// matching ConfigXML. It then finds a queue plugin factory, loading the plugin by id if
        /// needed, and runs one of two contracts. IXStreamQueuePlugin signals failure by throwing
        /// from Process. IXExportQueuePlugin returns a result string from Export. Exceptions thrown
        /// anywhere here are recorded by the outer catch as a failed attempt.
        /// </summary>
        private void PluginExportQueue(DataRow row, PluginErrorEmailController em)
        {
            string pluginId = string.Empty;
            try
            {
                // Sets LogName in this thread's log4net context and re-reads log4net configuration
                // from the application config before each plugin entry is processed.
                log4net.ThreadContext.Properties["LogName"] = Thread.CurrentThread.Name;
                XmlConfigurator.Configure();
                _log.Info($"{Thread.CurrentThread.Name} PluginExportQueue - Enter");


                // Try to find the plugin based on the export type
                if (PluginHostProvider.QueuePluginFactories == null)
                {
                    // Recorded as a failure with this message, so the entry's attempt count rises
                    // and it is retried according to its tiers.
                    CompleteQueueEntryProcessing(row, "No Plugins Loaded to process plugin export type.");
                    return;
                }

                // If spGetExportType returns no rows, the whole block is skipped and nothing is
                // written back for this entry.
                using (DataTable pluginTypeRows = objSyradexBll.FetchSP("spGetExportType",
                                    new List<Parameter> { new Parameter("ConfigType", SqlDbType.VarChar, row["ConfigType"].ToString(), 15) }).Tables[0])
                {
                    if (pluginTypeRows.Rows.Count > 0)
                    {
                        // Stays null when spGetImportExportConfig has no row for the config type;
                        // the plugin factory then receives null as its configuration.
                        string strXml = null;

                        using (DataTable objConfigType = objSyradexBll.FetchSP("spGetImportExportConfig",
                                            new List<Parameter> { new Parameter("ConfigType", System.Data.SqlDbType.VarChar, row["ConfigType"].ToString(), 15) }).Tables[0])
                        {
                            if (objConfigType.Rows.Count > 0)
                            {
                                strXml = objConfigType.Rows[0]["ConfigXML"].ToString();
                            }
                        }
                        // Only the first row's PluginExportType is used as the plugin id.
                        pluginId = pluginTypeRows.Rows[0]["PluginExportType"].ToString();
                        // find new export scheme plugin
                        QueuePluginFactory pf = PluginHostProvider.FindQueuePluginFactory(pluginId);

                        // When no queue factory is registered under this id, the batch factories
                        // are checked first. An id registered only as a batch plugin is a
                        // configuration error and is thrown. Otherwise the plugin is loaded by id
                        // and the lookup is repeated.
                        if ((pf == null))
                        {
                            using (var oldPf = PluginHostProvider.FindBatchPluginFactory(pluginId))
                            {
                                if (oldPf != null)
                                {
                                    throw new Exception("Plugin Type Mismatch: " + pluginId + " not found as a queue plugin, but found as a batch plugin.");


                                }
                            }
                            // Load the new export scheme plugin.
                            PluginHostProvider.LoadPlugin(pluginId);
                            pf = PluginHostProvider.FindQueuePluginFactory(pluginId);

                        }
                        if (pf == null)
                        {
                            throw new Exception("Plugin Type Not Found: " + pluginId);
                        }
                        // Unlike the other handlers, the first attempt is stamped here before the
                        // retry-tier check, and only once a factory has been found.
                        MarkOriginalAttempt(row);
                        if ((pf != null))
                        {
                            // The factory's interface type decides which plugin contract is
                            // created and called below.
                            if (pf.Interface == typeof(LordeVan.XStream.Interfaces.IXStreamQueuePlugin))
                            {
                                _log.Info($"{Thread.CurrentThread.Name} PluginExportQueue - IXStreamQueuePlugin");

                                LordeVan.XStream.Interfaces.IXStreamQueuePlugin np = pf.GetNewQueuePlugin(strXml);

                                // register the plugin to get configs sent for emailing
                                IManagedErrorEmailPlugin managedErrorEmailPlugin = np as IManagedErrorEmailPlugin;
                                // Registration and the configuration push are both keyed by the
                                // current thread name; they are skipped when the plugin does not
                                // support managed error email or no controller was passed.
                                if (managedErrorEmailPlugin != null && em != null) {
                                    em.RegisterAPlugin(Thread.CurrentThread.Name, managedErrorEmailPlugin);
                                    em.updateConfig(Thread.CurrentThread.Name, managedErrorEmailPlugin.Configuration);
                                }
                                var queueHost = new XStreamQueuePluginHost(np);
                                // When the retry delay for the entry's tier has not passed, the
                                // plugin is not run and nothing is written back.
                                if (CheckHostAttemptTiers(row, queueHost))
                                {
                                    try
                                    {
                                        // If Process returns normally, the empty result marks the
                                        // entry complete.
                                        np.Process(row);
                                        CompleteQueueEntryProcessing(row, "");
                                    }
                                    catch (nonFatalPluginException nonfatalEx)
                                    {
                                        // A nonFatalPluginException still marks the entry complete
                                        // as a success, but its text is stored as LastResult.
                                        CompleteQueueEntryProcessing(row, nonfatalEx.ToString(), true);
                                    }
                                    catch (Exception pluginException)
                                    {
                                        // Any other exception is recorded as a failed attempt, so
                                        // the entry is retried later.
                                        CompleteQueueEntryProcessing(row, pluginException.ToString());
                                    }
                                }
                                
                            } else
                            {
                                _log.Info($"{Thread.CurrentThread.Name} PluginExportQueue - IXExportQueuePlugin");
                                LordeVan.XStream.Interfaces.IXExportQueuePlugin np = pf.GetNewPlugin(strXml);

                                // register the plugin to get configs sent for emailing
                                IManagedErrorEmailPlugin managedErrorEmailPlugin = np as IManagedErrorEmailPlugin;
                                if (managedErrorEmailPlugin != null && em != null)
                                {
                                    em.RegisterAPlugin(Thread.CurrentThread.Name, managedErrorEmailPlugin);
                                    em.updateConfig(Thread.CurrentThread.Name, managedErrorEmailPlugin.Configuration);
                                }
                                var exportQueueHost = new ExportQueuePluginHost(np);
                                if (CheckHostAttemptTiers(row, exportQueueHost))
                                {
                                    // The returned string is the outcome: empty marks the entry
                                    // complete, and anything else counts as a failed attempt.
                                    string strResults = np.Export(row);
                                    CompleteQueueEntryProcessing(row, strResults);
                                }
                            }
                        }
                        else
                        {
                            CompleteQueueEntryProcessing(row, "Plugin not found: " + pluginId);
                        }
                    }
                }

                _log.Info($"{Thread.CurrentThread.Name} PluginExportQueue - Exit");
            }
            catch (Exception ex)
            {
                // pluginId is still empty here if the failure happened before the export type was
                // read.
                this.Log.Error($"{Thread.CurrentThread.Name} PluginExportQueue - pluginId: {pluginId}, configType: {row["ConfigType"]}, error: {ex.Message}");
                CompleteQueueEntryProcessing(row, "Error processing plugin: " + ex.Message);
            }
        }
        /// <summary>
        /// Exports one entry through the EDI host. Rows come from the stored procedure named in its
        /// settings, called with the value of the entry column named by ParameterField. They are
        /// written as a CSV file, and a PDF report is attached when CustomReportID is configured.
        /// </summary>
        private void EdiUpdate(DateTime dtEventCompleted, DataRow row)
        {
            try
            {
                LordeVan.XStream.Library.EDI edi = new EDI();
                // The return value is not checked. With no config row, LoadSettings is not called
                // and the host's tier arrays keep their initial zeros.
                UpdateBaseSettings(row["ConfigType"].ToString(), edi);
                edi.UpdateSettings();

                // Checked before MarkOriginalAttempt. An entry with no LastAttempted in the
                // fetched row always passes.
                bool AttemptToProcess = CheckHostAttemptTiers(row, edi);

                MarkOriginalAttempt(row);

                if (AttemptToProcess)
                {
                    string strResults = "";
                    byte[] bytesReport = null;

                    // Two report modes. With both CustomReportID and CustomReportSP set, the PDF
                    // is built from the parameter value before the data fetch. With only
                    // CustomReportID set, it is built from the fetched recordset below.
                    if (!string.IsNullOrEmpty(edi.CustomReportID) && !string.IsNullOrEmpty(edi.CustomReportSP))
                    {
                        bytesReport = edi.GeneratePDFReport(row[edi.ParameterField].ToString());
                    }

                    // The array holds the stored procedure name followed by its single argument.
                    ADODB.Recordset objRecordset = objSyradexBll.FetchGenericRecordsetSP(new string[] { edi.StoredProcedure, row[edi.ParameterField].ToString() });

                    if (!string.IsNullOrEmpty(edi.CustomReportID) && string.IsNullOrEmpty(edi.CustomReportSP))
                    {
                        bytesReport = edi.GeneratePDFReport(objRecordset);
                    }

                    DataTable objTable = CxtbllAccess.DataTableFromRecordSet(objRecordset);
                    if (objTable != null)
                    {
                        string strCsvFile = null;
                        if (!string.IsNullOrEmpty(edi.EdiFileNameFormat))
                        {
                            // EdiFileNameFormat is applied as a DateTime format string to the
                            // event time.
                            strCsvFile = dtEventCompleted.ToString(edi.EdiFileNameFormat);
                        }
                        else
                        {
                            // The default name is export_, then the year, two-digit month and day,
                            // an underscore, then two-digit hour, minute and second, three-digit
                            // milliseconds and .csv. For example, 9:05:07.042 gives 090507042
                            // after the underscore.
                            strCsvFile = "export_" + dtEventCompleted.Year + dtEventCompleted.Month.ToString().PadLeft(2, '0') + dtEventCompleted.Day.ToString().PadLeft(2, '0') + "_" +
                                dtEventCompleted.Hour.ToString().PadLeft(2, '0') + dtEventCompleted.Minute.ToString().PadLeft(2, '0') +
                                dtEventCompleted.Second.ToString().PadLeft(2, '0') + dtEventCompleted.Millisecond.ToString().PadLeft(3, '0') + ".csv";
                        }

                        if (string.IsNullOrEmpty(edi.CustomReportID))
                        {
                            strResults = edi.EventUpdate(objTable, dtEventCompleted, strCsvFile);
                        }
                        else
                        {
                            // Only used when a report exists; its name is the event time formatted
                            // with CustomReportFileNameFormat.
                            string pdfFileName = dtEventCompleted.ToString(edi.CustomReportFileNameFormat);

                            strResults = edi.EventUpdate(objTable, dtEventCompleted, strCsvFile, null, bytesReport, pdfFileName);
                        }

                        objTable.Dispose();
                    }

                    // Also reached when no table was produced. The result is then still empty,
                    // which marks the entry complete.
                    CompleteQueueEntryProcessing(row, strResults);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing EDIUpdate.", ex);
                CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message);
            }
        }
        /// <summary>
        /// Exports one VelveTia scan event. Host settings come from the entry's ConfigType, event
        /// data from spGetVelveTiaData keyed by the entry's OrderID and the scan code, and the
        /// host's returned string decides the outcome.
        /// </summary>
        private void VelveTiaUpdate(string strScanType, DateTime dtEventCompleted, DataRow row)
        {
            try
            {
                XStream.Library.VelveTia rrd = new VelveTia();
                UpdateBaseSettings(row["ConfigType"].ToString(), rrd);
                rrd.UpdateSettings();
                _log.Debug("Exporter.VelveTiaUpdate");
                bool AttemptToProcess = CheckHostAttemptTiers(row, rrd);
                _log.Debug("Exporter.VelveTiaUpdate AttemptToProcess=" + AttemptToProcess.ToString() + ".");
                MarkOriginalAttempt(row);
                _log.Debug("Exporter.VelveTiaUpdate MarkOriginalAttempt completed.");
                if (AttemptToProcess)
                {

                    List<Parameter> mySqlParams = new List<Parameter>();
                    // OrderID is parsed as a double and cast to int, so a stored value such as
                    // 123.0 becomes 123 and 123.7 is truncated to 123.
                    mySqlParams.Add(new Parameter("OrderRouteStopID", SqlDbType.Int,
                        (int)double.Parse(row["OrderID"].ToString())));
                    mySqlParams.Add(new Parameter("Event", SqlDbType.VarChar, strScanType, 10));
                    DataTable objTable = objSyradexBll.FetchSP("spGetVelveTiaData",
                        mySqlParams).Tables[0];
                    _log.Debug("Exporter.VelveTiaUpdate spGetVelveTiaData completed.");
                    // An empty string from the host marks the entry complete; any other text is
                    // recorded as a failed attempt.
                    string strResults = rrd.EventUpdate(objTable, strScanType, dtEventCompleted);
                    _log.Debug("Exporter.VelveTiaUpdate rrd.EventUpdate completed.");
                    objTable.Dispose();

                    CompleteQueueEntryProcessing(row, strResults);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing VelveTiaUpdate.", ex);
                CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message);
            }
        }
        /// <summary>
        /// Sends service order data for a Cardinal deliver entry. The data comes from
        /// spGetCardinalServiceOrderData for the entry's OrderID, and the outcome follows the usual
        /// tier check and completion recording.
        /// </summary>
        private void CardinalServiceOrdersUpdate(DataRow row)
        {
            try
            {
                CardinalWebServiceClient cardinal = new CardinalWebServiceClient();
                UpdateBaseSettings(row["ConfigType"].ToString(), cardinal);
                cardinal.UpdateSettings();

                bool AttemptToProcess = CheckHostAttemptTiers(row, cardinal);

                MarkOriginalAttempt(row);

                if (AttemptToProcess)
                {
                    // The string array holds the procedure name followed by its single argument.
                    DataTable objTable = objSyradexBll.FetchGenericDataTableSP(new string[] { "spGetCardinalServiceOrderData", row["OrderID"].ToString() });
                    string strResults = cardinal.ServiceOrdersUpdate(objTable);
                    objTable.Dispose();

                    CompleteQueueEntryProcessing(row, strResults);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing CardinalServiceOrdersUpdate.", ex);
                CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether enough minutes have passed since LastAttempted, with the wait chosen by
        /// the entry's attempt count. The tier counts act as ascending upper bounds, checked in
        /// order. Example: tiers 3, 6, 10 with delays 5, 30, 120 and a default of 1440. An entry
        /// with NumAttempts 4 that was last tried 20 minutes ago falls in tier two, and 20 is under
        /// 30, so it returns false. With no LastAttempted it returns true.
        /// </summary>
        private bool CheckHostAttemptTiers(DataRow row, HostContact host)
        {

            int intNumAttempts = int.Parse(row["NumAttempts"].ToString());

            DateTime dtLastAttempted;
            TimeSpan tsTimeSinceLastAttempt;

            // Reads the three-slot arrays that HostContact.LoadSettings fills from the Tier
            // settings, which default to 0. With all zeros, an entry at 0 attempts uses delay 0,
            // and any later attempt uses TierDefaultDelay.
            int intTier1Attempts = host.Tiers[0];
            int intTier2Attempts = host.Tiers[1];
            int intTier3Attempts = host.Tiers[2];

            int intTier1MinuteDelay = host.TierDelays[0];
            int intTier2MinuteDelay = host.TierDelays[1];
            int intTier3MinuteDelay = host.TierDelays[2];

            int intTierDefaultDelay = host.TierDefaultDelay;

            bool AttemptToProcess = true;

            if (!(row.IsNull("LastAttempted")))
            {
                dtLastAttempted = DateTime.Parse(row["LastAttempted"].ToString());
                // Uses the row's own CurrentTime column, not the fallback computed in ExportData,
                // so this column must hold a parsable time whenever LastAttempted is set.
                tsTimeSinceLastAttempt = DateTime.Parse(row["CurrentTime"].ToString()) - dtLastAttempted;

                if (intNumAttempts <= intTier1Attempts)
                {
                    if (tsTimeSinceLastAttempt.TotalMinutes < intTier1MinuteDelay)
                    {
                        AttemptToProcess = false;
                    }
                }
                else if (intNumAttempts <= intTier2Attempts)
                {
                    if (tsTimeSinceLastAttempt.TotalMinutes < intTier2MinuteDelay)
                    {
                        AttemptToProcess = false;
                    }
                }
                else if (intNumAttempts <= intTier3Attempts)
                {
                    if (tsTimeSinceLastAttempt.TotalMinutes < intTier3MinuteDelay)
                    {
                        AttemptToProcess = false;
                    }
                }
                else
                {
                    if (tsTimeSinceLastAttempt.TotalMinutes < intTierDefaultDelay)
                    {
                        AttemptToProcess = false;
                    }
                }
            }

            return AttemptToProcess;
        }
        /// <summary>
        /// Writes an entry's outcome back to the queue. An empty result marks it complete with
        /// Success=1. A non-fatal result also marks it complete but stores the text as LastResult.
        /// Any other result is a failure that raises the attempt count. Errors here are logged and
        /// swallowed, so the caller never sees them.
        /// </summary>
        private void CompleteQueueEntryProcessing(DataRow row, string strResult, bool nonFatalError = false)
        {
            try
            {
                _log.Info($"{Thread.CurrentThread.Name} CompleteQueueEntryProcessing - Enter");
                if (string.IsNullOrEmpty(strResult))
                {
                    _log.Info($"{Thread.CurrentThread.Name} CompleteQueueEntryProcessing - Before spMarkQueueEntryComplete");
                    objSyradexBll.FetchSP("spMarkQueueEntryComplete",
                        new List<Parameter> { new Parameter("QueueId", SqlDbType.Int, (int)(row["QueueID"])),
                    new Parameter("Success", SqlDbType.Bit, 1) });

                }
                else if (nonFatalError)
                {
                    _log.Info($"{Thread.CurrentThread.Name} CompleteQueueEntryProcessing - Before spMarkQueueEntryComplete");
                    objSyradexBll.FetchSP("spMarkQueueEntryComplete",
                        new List<Parameter> { new Parameter("QueueId", SqlDbType.Int, (int)(row["QueueID"])),
                    new Parameter("Success", SqlDbType.Bit, 1) });

                    // Runs after the entry is marked complete, so the non-fatal message stays
                    // attached to a completed entry.
                    objSyradexBll.FetchSP("spUpdateQueueEntry",
                        new List<Parameter>{ new Parameter("QueueId", SqlDbType.Int, (int)(row["QueueID"])),
                    new Parameter("LastResult", SqlDbType.Text, strResult)});
                }
                else
                {
                    // The attempt count comes from the row as it was fetched at the start of the
                    // pass.
                    int intAttempts = int.Parse(row["NumAttempts"].ToString() ?? "0");
                    // Only the first failure, while the fetched row still shows 0 attempts, writes
                    // an error to the Windows event log under the source X Stream; later failures
                    // update the queue only.
                    if (intAttempts < 1)
                    {
                        String ConfigType;
                        if (row.IsNull("ConfigType"))
                        {
                            ConfigType = "N/A";
                        }
                        else
                        {
                            ConfigType = row["ConfigType"].ToString();
                        }

                        EventLog.WriteEntry("X Stream", "Export error, SQL Instance=" + CxtbllAccess.Instance + ", QueueID=" + row["QueueID"].ToString() +
                            ", ActionType=" + row["ActionType"].ToString() + ", ConfigType=" + ConfigType + ", Error Message: " + strResult, EventLogEntryType.Error);
                    }

                    List<Parameter> sqlParms = new List<Parameter>();
                    sqlParms.Add(new Parameter("QueueId", SqlDbType.Int, (int)(row["QueueID"])));
                    // LastAttempted becomes now, so the next tier check measures its delay from
                    // this failure. NumAttempts rises by one; for example 3 becomes 4, which can
                    // move the entry into the next tier.
                    sqlParms.Add(new Parameter("LastAttempted", SqlDbType.DateTime, GeneralUtility.SyradexNow()));
                    sqlParms.Add(new Parameter("NumAttempts", SqlDbType.Int, intAttempts + 1));
                    sqlParms.Add(new Parameter("LastResult", SqlDbType.Text, strResult));

                    objSyradexBll.FetchSP("spUpdateQueueEntry", sqlParms);
                }
            }
            catch (Exception ex)
            {
                // On failure here the queue row keeps whatever state it had before this call.
                _log.Error($"{Thread.CurrentThread.Name} CompleteQueueEntryProcessing - Error: {ex.Message}", ex);
            }
            _log.Info($"{Thread.CurrentThread.Name} CompleteQueueEntryProcessing - Exit");
        }
        /// <summary>
        /// Stamps OriginalAttemptTime and LastAttempted with the same time, but only when the
        /// fetched row has no OriginalAttemptTime. The check uses the row as fetched at the start
        /// of the pass. A failed attempt then overwrites LastAttempted again in
        /// CompleteQueueEntryProcessing.
        /// </summary>
        private void MarkOriginalAttempt(DataRow row)
        {
            // Only attempt export if an Original Attempt has not been made to this row.
            if (row.IsNull("OriginalAttemptTime"))
            {
                DateTime dtNow = GeneralUtility.SyradexNow();
                objSyradexBll.FetchSP("spUpdateQueueEntry",
                    new List<Parameter> { new Parameter("QueueId", SqlDbType.Int, (int)(row["QueueID"])),
                new Parameter("OriginalAttemptTime", SqlDbType.DateTime, dtNow),
                new Parameter("LastAttempted", SqlDbType.DateTime, dtNow) });

            }
        }
        /// <summary>
        /// Sends Cardinal order item activity for Receive or Load entries. Data comes from
        /// spGetCardinalOrderItemActivityData for the entry's OrderID, and the same tier check and
        /// completion recording follow.
        /// </summary>
        private void CardinalOrderItemActivityUpdate(string strActivity, DataRow row)
        {
            try
            {
                CardinalWebServiceClient cardinal = new CardinalWebServiceClient();
                UpdateBaseSettings(row["ConfigType"].ToString(), cardinal);
                cardinal.UpdateSettings();

                bool AttemptToProcess = CheckHostAttemptTiers(row, cardinal);

                MarkOriginalAttempt(row);

                if (AttemptToProcess)
                {
                    DataTable objTable = objSyradexBll.FetchGenericDataTableSP(new string[] { "spGetCardinalOrderItemActivityData", row["OrderID"].ToString() });
                    string strResults = cardinal.OrderItemActivityUpdate(strActivity, objTable);
                    objTable.Dispose();

                    CompleteQueueEntryProcessing(row, strResults);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing CardinalOrderItemActivityUpdate.", ex);
                CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message);
            }
        }
        /// <summary>
        /// Loads ConfigXML for the config type into the host. With no config row it returns false
        /// and the host is left untouched. HostContact.LoadSettings also sets the process-wide SQL
        /// query timeout when the settings contain SqlQueryTimeout.
        /// </summary>
        private bool UpdateBaseSettings(string strExportType, HostContact host)
        {
            string strXml = null;
            //Attach to the API for configuration settings.

            using (DataTable objTable = objSyradexBll.FetchSP("spGetImportExportConfig",
                new List<Parameter> { new Parameter("ConfigType", System.Data.SqlDbType.VarChar, strExportType, 15) }).Tables[0])
            {
                if (objTable.Rows.Count > 0)
                {
                    strXml = objTable.Rows[0]["ConfigXML"].ToString();
                }
                else
                {
                    return false;
                }
            }

            host.LoadSettings(strXml);

            return true;
        }
        /// <summary>
        /// Hands the whole row to QueueEntryHttpProcessor. No settings are loaded first, so the
        /// tier check uses whatever tiers the processor holds after construction. Entries of this
        /// type reach here even before their begin time.
        /// </summary>
        private void HttpPost(DataRow row)
        {
            try
            {
                var qp = new QueueEntryHttpProcessor();

                bool AttemptToProcess = CheckHostAttemptTiers(row, qp);

                MarkOriginalAttempt(row);

                if (AttemptToProcess)
                {
                    string strResults = qp.ProcessQueueEntry(row);
                    CompleteQueueEntryProcessing(row, strResults);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing HTTPPost.", ex);
                CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message);
            }
        }

    }

    class ExportExceptions
    {
        public ExportExceptions()
        { }

    }
}

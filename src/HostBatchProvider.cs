/*
 * Reads pending recurring tasks from the database and runs one of them per call.
 * RunSingleBatch(object) is the thread entry point: it unpacks a row and an instance name, sets
 * the per-thread database instance and logging context, and calls RunSingleBatch(DataRow). That
 * method turns the row's ExportType into a host object, either a BatchContactHost around an
 * IBatchContact or a BatchHost around an IBatch, and loads the row's ConfigXML into it. It then
 * runs the host and records the outcome through Recurrence, advancing the schedule on success and
 * storing an error text on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;
using System.Xml;

namespace LordeVan.XStream.Library
{
    using log4net;
    using log4net.Config;
    using LordeVan.XStream.Library.Tools;

    public class HostBatchProvider
    {

        /// <summary>
        /// Returns Pending Batches
        /// </summary>
        /// <returns>Pending batches</returns>
        public DataTable GetPendingBatches(string instance)
        {
            // Instance is kept per thread, so this sets it for the calling thread only.
            CxtbllAccess.Instance = instance;
            return GetPendingBatches();
        }

        /// <summary>
        /// Uses whatever instance is currently set on the calling thread and returns the first
        /// result table of spGetPendingRecurringExports.
        /// </summary>
        public DataTable GetPendingBatches()
        {
            CxtbllAccess objDB = new CxtbllAccess();
            return objDB.FetchSP("spGetPendingRecurringExports").Tables[0];
        }

        /// <summary>
        /// One logger shared by all instances and threads.
        /// </summary>
        private static readonly ILog _log
            = LogManager.GetLogger(typeof(HostBatchProvider));


        private ILog Log { get { return _log; } }

        /// <summary>
        /// parameters must be an object array holding the row, the instance name and, optionally, a
        /// PluginErrorEmailController. Any bad cast or other exception is logged and swallowed, so
        /// the thread never ends with an exception.
        /// </summary>
        public void RunSingleBatch(object parameters)
        {
            IDisposable logContext = null;
            try
            {

                if (parameters != null)
                {
                    object[] objParams = (object[])parameters;
                    System.Data.DataRow row = (DataRow)objParams[0];
                    string instance = (string)(objParams[1]);

                   
                    // Pushes the instance onto the logging context, so log lines carry it; the
                    // finally pops it and any push after it.
                    logContext = log4net.NDC.Push(instance); //push our instance on.
                    // Set before the row is run, so the database calls made on this thread by
                    // RunSingleBatch(DataRow) and its hosts use this instance.
                    CxtbllAccess.Instance = instance; 
                    // The LogName property joins the row's second column with the thread name: for
                    // "Export7" on thread "Worker2" it is "Export7_Worker2", and "Export7_" on an
                    // unnamed thread.
                    log4net.ThreadContext.Properties["LogName"] = String.Format("{0}_{1}", row[1].ToString(),  (Thread.CurrentThread.Name ?? ""));
                    // The log4net XML configuration is read again on every call, after the thread
                    // properties above are set.
                    log4net.Config.XmlConfigurator.Configure();

                    // Two entries run without error emails and push the instance a second time;
                    // three entries pass the controller on. Any other length does nothing.
                    if(objParams.Length == 2)
                    {
                        log4net.NDC.Push(CxtbllAccess.Instance);
                        RunSingleBatch(row);
                    }
                    else if (objParams.Length ==3)
                    {
                        PluginErrorEmailController plugin = (PluginErrorEmailController)objParams[2]; 
                        // A third entry of any other type fails this cast and is logged by the
                        // catch below.
                        RunSingleBatch(row, plugin);
                    }
                    
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unhandled exception in RunSingleBatch.RunSingleBatch()", ex);
            }
            finally
            {
                logContext?.Dispose();
            }
        }

        /// <summary>
        /// Runs a single batch to process and
        /// creates error file to send to email if 
        /// an error occurs
        /// </summary>
        public void RunSingleBatch(DataRow row, PluginErrorEmailController em = null)
        {
            _log.Info(String.Format("{0} {1} - Enter", Thread.CurrentThread.Name, "RunSingleBatch"));

            if (row != null)
            {
                // All of these start fresh on each call, so nothing carries over between rows.
                int hostType = -1;
                int lastProcessRecurringTask = -1;
                String pluginExportType = "";
                Library.BatchContactHost bc = null;
                Library.BatchHost b = null;
                string configType = "";
                bool initializationFailed = false;
                string initializationError = null;
                string pluginId = string.Empty; // runs differently based on what type of plugin it comes from

                // Because hostType starts at -1 and the strings start empty, this test is true for
                // every row unless its ExportType is -1 and both text columns are empty. The casts
                // sit outside the try, so a non-int or DBNull ExportType throws to the caller.
                if (hostType != (int)row["ExportType"] || pluginExportType != row["PluginExportType"].ToString() || configType != row["ConfigType"].ToString())
                {
                    bc = null;
                    hostType = (int)row["ExportType"];
                    pluginExportType = row["PluginExportType"].ToString();
                    configType = row["ConfigType"].ToString();
                    // A value with no matching case below leaves both hosts null, so the row is
                    // neither run nor rescheduled.
                    ActionTypes exportType = (ActionTypes)hostType;

                    try
                    {
                        IBatchContact objBatchContacts = null;
                        IBatch objBatch = null;

                        switch (exportType)
                        {
                            case ActionTypes.Plugin:
                                // When no factory list is loaded, a Plugin row also ends with no
                                // host.
                                if (PluginHostProvider.BatchPluginFactories != null)
                                {
                                    pluginId = row["PluginExportType"].ToString();
                                    BatchPluginFactory factory = PluginHostProvider.FindBatchPluginFactory(pluginId);
                                    // A plugin missing from the batch list is checked against the
                                    // queue list first, so a queue plugin scheduled as a batch
                                    // fails with a clear message. Only after that is the plugin
                                    // loaded and looked up again.
                                    if (factory == null)
                                    {
                                        // The using disposes the queue factory that is found only
                                        // for this check; using accepts a null result.
                                        using (QueuePluginFactory qFactory = PluginHostProvider.FindQueuePluginFactory(pluginId))
                                        {
                                            if (qFactory != null)
                                            {
                                                throw new Exception("Plugin Type Mismatch: " + pluginId + " not found as a batch plugin, but found as a queue plugin.");
                                            }
                                        }

                                        PluginHostProvider.LoadPlugin(pluginId);
                                        factory = PluginHostProvider.FindBatchPluginFactory(pluginId);
                                    }

                                    if (factory == null)
                                    {
                                        throw new Exception("Plugin Type Not Found: " + pluginId);
                                    }

                                    // Only a factory whose Interface is exactly
                                    // IXStreamBatchPlugin takes the IBatch path; every other
                                    // factory is wrapped as an IBatchContact.
                                    if (factory.Interface == typeof(XStream.Interfaces.IXStreamBatchPlugin))
                                    {
                                        objBatch = new XStreamBatchPluginHost(factory.GetNewBatchPlugin());
                                    }
                                    else // xsBatchPluginBase only for now
                                    {
                                        objBatchContacts = new ExportAllPluginHost(factory.GetNewPlugin());
                                    }

                                }
                                break;

                            case ActionTypes.SynoLin:
                                objBatch = new SynoLin();
                                break;

                            case ActionTypes.GenericDelimitedBatchExport:
                                objBatchContacts = new GenericBatchDelimited();
                                break;

                            case ActionTypes.GenericDelimitedExport:
                                // do nothing
                                break;

                            case ActionTypes.StoredProcedure:
                                objBatchContacts = new LordeVan.XStream.Library.Tools.StoredProcedureTool();
                                break;

                            case ActionTypes.ShellCommand:
                                objBatchContacts = new LordeVan.XStream.Library.Tools.ShellCommandTool();
                                break;
                            case ActionTypes.FileMover:
                                objBatchContacts = new LordeVan.XStream.Library.Tools.FileMoverTool();
                                break;
                            case ActionTypes.Posting:
                                objBatchContacts = new LordeVan.XStream.Library.Tools.PostingTool();
                                break;
                            case ActionTypes.QueuePostProcessor:
                                objBatchContacts = new LordeVan.XStream.Library.Tools.QueuePostProcessorTool();
                                break;


                        } // switch

                        // Non-plugin rows log under the enum name, such as "ShellCommand"; for a
                        // value outside ActionTypes, GetName returns null.
                        if (string.IsNullOrEmpty(pluginId))
                        {
                            pluginId = Enum.GetName(typeof(ActionTypes), exportType);
                        }

                        if (objBatchContacts != null)
                        {
                            // The cast gives null when the tool does not support managed error
                            // emails.
                            IManagedErrorEmailPlugin emailablePlugin = objBatchContacts as IManagedErrorEmailPlugin;
                            // The host constructor loads ConfigXML and applies it, so bad XML or a
                            // missing setting throws here and is caught below as a setup failure.
                            // Registration below happens only if the constructor succeeds.
                            bc = new BatchContactHost(objBatchContacts, (int)row["ExportType"], row["ConfigXML"].ToString());

                            if (emailablePlugin != null && em != null)
                            {                               
                                // The key joins the instance and ConfigType with no separator, so
                                // instance "Prod" and ConfigType "Nightly" give "ProdNightly";
                                // rows sharing both values share one email manager and its rate
                                // limit.
                                string PluginIdentifier = CxtbllAccess.Instance + row["ConfigType"];
                                em.RegisterAPlugin(PluginIdentifier, emailablePlugin);
                                em.updateConfig(PluginIdentifier, emailablePlugin.Configuration);                                
                            }

                        }
                        if (objBatch != null)
                        {
                            b = new BatchHost(objBatch, (int)row["ExportType"], row["ConfigXML"].ToString());
                        }
                    }
                    catch (XmlException xmlex)
                    {
                        // Each catch marks setup as failed and keeps a message for the schedule
                        // record; the three differ only in the prefix given to that message.
                        initializationFailed = true;
                        initializationError = "There is a problem with the plugin configuration: " + xmlex.Message;
                        this.Log.Error(String.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}",
                            Thread.CurrentThread.Name, "RunSingleBatch",
                            pluginId, configType,
                            initializationError));
                    }
                    catch (KeyNotFoundException knfe)
                    {
                        initializationFailed = true;
                        initializationError = "An expected configuration value is missing: " + knfe.Message;
                        this.Log.Error(String.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}",
                            Thread.CurrentThread.Name, "RunSingleBatch",
                            pluginId, configType,
                            initializationError));

                    }
                    catch (Exception ex)
                    {
                        initializationFailed = true;
                        initializationError = ex.Message;
                        this.Log.Error(String.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}",
                            Thread.CurrentThread.Name, "RunSingleBatch",
                            pluginId, configType,
                            initializationError));
                    }
                }

                // A fresh Recurrence records the failure, because no host exists to do it.
                if (initializationFailed)
                {
                    // A task that cannot be set up (a missing setting, bad XML, an unknown plugin)
                    // records why and keeps its schedule, so it is tried again next cycle.
                    new Recurrence().UpdateAttemptFailed((int)row["ScheduleID"], initializationError);
                }

                if (!initializationFailed)
                {
                    // lastProcessRecurringTask starts at -1 on each call, so this guard passes for
                    // any PKID other than -1. After the contact host runs, it holds the PKID,
                    // which keeps the BatchHost block below from running for the same row.
                    if (bc != null && lastProcessRecurringTask != (int)row["PKID"])
                    //The second line makes this selective to prevent multiple batches from being
                    //run.
                    {
                        lastProcessRecurringTask = (int)row["PKID"];
                        try
                        {

                            // The host ignores the row and calls the batch's ExportAll, which
                            // reports through its return value rather than by throwing.
                            string result = bc.ExportAll(row);

                            // A null or empty result means success and advances the schedule. Any
                            // other text is stored as the failure, and this code does not advance
                            // the schedule.
                            if (string.IsNullOrEmpty(result))
                            {
                                bc.UpdateNextRun((int)row["ScheduleID"]);
                            }
                            else
                            {
                                bc.UpdateAttemptFailed((int)row["ScheduleID"], result);
                            }

                        }
                        catch (nonFatalPluginException nonFatalException)
                        {
                            // If a non-fatal exception is thrown, catch it and log it, but keep our exception outside
                            // the error count
                            this.Log.Error(String.Format("{0} {1} - pluginId: {2}, configType: {3}, error(nonfatal): {4}",
                            Thread.CurrentThread.Name, "RunSingleBatch",
                            pluginId, configType,
                            nonFatalException.Message));

                            // A non-fatal error both advances the schedule and records the
                            // message. Each update has its own empty catch, so a failure in the
                            // first still lets the second run.
                            try
                            {
                                bc.UpdateNextRun((int)row["ScheduleID"]);
                            }
                            catch
                            {
                            }

                            try
                            {
                                bc.UpdateAttemptFailed((int)row["ScheduleID"], nonFatalException.Message);
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            // Resetting to -1 clears the guard for the BatchHost check below.
                            lastProcessRecurringTask = -1;
                            this.Log.Error(String.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}",
                            Thread.CurrentThread.Name, "RunSingleBatch",
                            pluginId, configType,
                            ex.Message));

                            try
                            {
                                // Only the message is stored here, while the BatchHost path below
                                // stores ex.ToString(), which includes the stack trace.
                                bc.UpdateAttemptFailed((int)row["ScheduleID"], ex.Message);
                            }
                            catch
                            {
                            }

                        }
                    }



                    if (b != null && lastProcessRecurringTask != (int)row["PKID"])
                    {
                        lastProcessRecurringTask = (int)row["PKID"];

                        try
                        {
                            // Process reports failure only by throwing; if UpdateNextRun itself
                            // throws, the general catch below records that as a failed attempt.
                            b.Process(row);
                            b.UpdateNextRun((int)row["ScheduleID"]);
                        }
                        catch (nonFatalPluginException nonFatalException)
                        {
                            // If a non-fatal exception is thrown, catch it and log it, but keep our exception outside
                            // the error count
                            this.Log.Error(String.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}",
                            Thread.CurrentThread.Name, "RunSingleBatch",
                            pluginId, configType,
                            nonFatalException.Message));

                            try
                            {
                                // Same pattern as the contact host: advance the schedule, then
                                // record the non-fatal message, each guarded on its own.
                                b.UpdateNextRun((int)row["ScheduleID"]);
                            }
                            catch
                            {
                            }

                            try
                            {
                                b.UpdateAttemptFailed((int)row["ScheduleID"], nonFatalException.Message);
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            lastProcessRecurringTask = -1;
                            this.Log.Error(String.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}",
                            Thread.CurrentThread.Name, "RunSingleBatch",
                            pluginId, configType,
                            ex.Message));
                            try
                            {
                                b.UpdateAttemptFailed((int)row["ScheduleID"], (ex.ToString()));
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            _log.Info(String.Format("{0} {1} - Exit", Thread.CurrentThread.Name, "RunSingleBatch"));
        }

        

    }
}

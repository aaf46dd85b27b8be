using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Config;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Internal;

namespace LordeVan.XStream
{
    /// <summary>
    /// Starts XStreamLib: every cycle, for each SQL Server instance named in the registry, imports the
    /// plugin files and runs the recurring tasks, the queue exports and the internal processors, each
    /// on a thread of its own. "--once" runs one cycle and exits; CycleSeconds sets the pause between
    /// cycles and DatabaseExecutionSQL the SQL that DatabaseExecutionProvider runs.
    /// </summary>
    public static class Program
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Program));

        private static readonly PluginErrorEmailController controller = new PluginErrorEmailController();

        /// <summary>Set when an instance failed to import this cycle's plugin files, which then stay for the next cycle.</summary>
        private static volatile bool pluginImportFailed;

        public static void Main(string[] args)
        {
            GlobalContext.Properties["LogName"] = "XStream";
            XmlConfigurator.Configure();
            bool once = args.Contains("--once");
            int cycleSeconds = int.Parse(ConfigurationManager.AppSettings["CycleSeconds"] ?? "60");
            do
            {
                RunCycle();
                if (!once)
                {
                    Thread.Sleep(cycleSeconds * 1000);
                }
            }
            while (!once);
            WaitForBackgroundWork();
        }

        /// <summary>
        /// Runs every part once for every instance and waits for all of them.
        /// </summary>
        public static void RunCycle()
        {
            string[] pluginFiles = PluginHostProvider.GetPluginAssemblyFileNames();
            pluginImportFailed = false;
            List<Thread> instanceThreads = new List<Thread>();
            foreach (string instance in CxtbllAccess.SQLServerInstances.ToList())
            {
                instanceThreads.Add(Start("Instance_" + instance, p => RunInstance(instance, pluginFiles), null));
            }
            instanceThreads.ForEach(t => t.Join());
            if (!pluginImportFailed)
            {
                PluginHostProvider.DeleteFiles(pluginFiles);
            }
            _log.Info("Cycle complete.");
        }

        private static void RunInstance(string instance, string[] pluginFiles)
        {
            CxtbllAccess.Instance = instance;
            try
            {
                PluginHostProvider.ImportPluginsFromFileToDB(pluginFiles);
            }
            catch (Exception ex)
            {
                // The instance still runs its cycle; the files stay until every instance has them.
                pluginImportFailed = true;
                _log.Error(instance + ": the plugin files failed to import and stay in Plugins.", ex);
            }

            object[] instanceOnly = new object[] { instance };
            List<Thread> threads = new List<Thread>();
            foreach (DataRow row in new HostBatchProvider().GetPendingBatches(instance).Rows)
            {
                threads.Add(Start(instance + "_" + row[1], new HostBatchProvider().RunSingleBatch, new object[] { row, instance, controller }));
            }
            // The tasks run first: the queue post-processor re-maps entries that this cycle's queue exports then take.
            threads.ForEach(t => t.Join());
            threads.Clear();
            DataTable queue = new CxtbllAccess().FetchSP("spGetPendingQueueEntries").Tables[0];
            foreach (string configType in queue.AsEnumerable().Where(r => !r.IsNull("ConfigType")).Select(r => r["ConfigType"].ToString()).Distinct())
            {
                threads.Add(Start(instance + "_Queue_" + configType, new Exporter().ExportData, new object[] { instance, configType, controller }));
            }
            threads.Add(Start(instance + "_AuditTrail", new AuditTrailProvider().Process, instanceOnly));
            threads.Add(Start(instance + "_PostProcess", new PostProcessProvider().Process, instanceOnly));
            threads.Add(Start(instance + "_PushNotifications", new PushNotificationsProvider().Process, instanceOnly));
            threads.Add(Start(instance + "_StatusAlert", new StatusAlertProvider().Process, instanceOnly));
            threads.Add(Start(instance + "_StoredProcedure", new StoredProcedureProvider().Process, instanceOnly));
            threads.Add(Start(instance + "_Subscriptions", new SubscriptionsProvider().Process, instanceOnly));
            string sql = ConfigurationManager.AppSettings["DatabaseExecutionSQL"];
            if (!string.IsNullOrEmpty(sql))
            {
                threads.Add(Start(instance + "_DatabaseExecution", new DatabaseExecutionProvider().Process, new object[] { instance, sql }));
            }
            threads.ForEach(t => t.Join());
        }

        /// <summary>
        /// Waits up to a minute for the work the parts left on the thread pool (subscription reports) to end.
        /// </summary>
        private static void WaitForBackgroundWork()
        {
            for (int i = 0; i < 600; i++)
            {
                ThreadPool.GetAvailableThreads(out int available, out int io);
                ThreadPool.GetMaxThreads(out int max, out io);
                if (available == max)
                {
                    return;
                }
                Thread.Sleep(100);
            }
        }

        private static Thread Start(string name, ParameterizedThreadStart work, object parameters)
        {
            Thread thread = new Thread(p =>
            {
                try
                {
                    work(p);
                }
                catch (Exception ex)
                {
                    _log.Error(name + " failed.", ex);
                }
            });
            thread.Name = name;
            thread.Start(parameters);
            return thread;
        }
    }
}

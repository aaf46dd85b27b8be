/*
 * Executes one SQL text supplied by the caller through a CxtbllAccess created with the instance,
 * and discards whatever FetchNonSP returns. Both the constructor and Process log a failure under
 * the current METHOD_NAME and then rethrow it, so the caller sees every error.
 */
using System;
using log4net;
using static LordeVan.XStream.Library.Log;

namespace LordeVan.XStream.Library.Internal
{
    public class DatabaseExecution
    {
        #region "Private Fields"

        private CxtbllAccess syradex;

        #endregion

        #region "Internal Logging"
        private static readonly ILog _log = LogManager.GetLogger(typeof(DatabaseExecution));
        /// <summary>
        /// Prefix for every log line; each method sets it before logging, and it keeps the last
        /// value afterwards.
        /// </summary>
        private String METHOD_NAME = "";

        private static ILog Log
        {
            get { return _log; }
        }

        private void myLog(string message)
        {
            myLog(message, LogEntryType.Information);
        }
        /// <summary>
        /// Only Information and Error produce output; any other LogEntryType writes nothing.
        /// </summary>
        private void myLog(string message, LogEntryType type)
        {

            string line = String.Format("{0} - {1}", METHOD_NAME, message);
            switch (type)
            {
                case LogEntryType.Information:
                    Log.Info(line);
                    break;
                case LogEntryType.Error:
                    Log.Error(line);
                    break;
            }
        }

        #endregion "Internal Logging"

        #region "Constructor"

        public DatabaseExecution()
        {
            METHOD_NAME = "DatabaseExecution constructor";
            try
            {
                this.syradex = new CxtbllAccess();
            }
            catch (Exception exc)
            {
                myLog(string.Format("Failed to create cxtbllAccess, error: {0}", exc.Message));
                throw;
            }
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Errors are logged and rethrown to the caller.
        /// </summary>
        public void Process(string sql)
        {
            METHOD_NAME = "Process";
            try
            {
                myLog("Enter");

                // Any rows the statement returns are dropped; only success or an exception matters
                // here.
                this.syradex.FetchNonSP(sql);

                myLog("Exit");
            }
            catch (Exception exc) { myLog(string.Format("High level error: {0}", exc.Message), LogEntryType.Error); throw; }
        }

        #endregion

    }
}

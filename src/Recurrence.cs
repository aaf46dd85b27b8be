/*
 * Records the outcome of a recurring task through two stored procedures: UpdateNextRun after
 * success, and UpdateAttemptFailed with an error text after a failure. Hosts inherit from this
 * class so each can update its own schedule row.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LordeVan.XStream.Library
{
    using log4net;

    public class Recurrence 
    {
        private static readonly ILog _log
            = LogManager.GetLogger(typeof(Recurrence));

        /// <summary>
        /// Database access object created in the constructor and used by both update methods.
        /// </summary>
        private CxtbllAccess _syradex;

        private ILog Log { get { return _log; } }

        
        /// <summary>
        /// Recurrence Contructor
        /// </summary>
        public Recurrence()
        {
            _log.Info("Constructor");   
            _syradex = new CxtbllAccess();           
        }
        /// <summary>
        /// Recurrence contructor.
        /// </summary>
        public Recurrence(string strConnection, string strInstance)
        {
            _syradex = new CxtbllAccess(strConnection, strInstance);
            _log.Info(String.Format("Constructor, strInstance: {0}", strInstance));
        }
        /// <summary>
        /// Updates the next run of a recurring task
        /// </summary>
        public void UpdateNextRun(int intScheduleID, string LastResult="")
        {
            try
            {
                _log.Info("UpdateNextRun - Entering Method");
                List<Parameter> lstParameters = new List<Parameter>()
                {
                     new Parameter(@"PKID", SqlDbType.Int, intScheduleID)
                };
                if (!String.IsNullOrWhiteSpace(LastResult))
                {
                    lstParameters.Add(new Parameter(@"LastResult", SqlDbType.VarChar, LastResult, -1));
                }
                _syradex.FetchSP("spUpdateRecurringTaskNextRun", lstParameters);
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so callers decide what a failed update means;
                // RunSingleBatch often wraps these calls in empty catches.
                _log.Error(ex);
                throw;
            }
            finally
            {
                _log.Info("UpdateNextRun - Exiting Method");
            }

        }

        /// <summary>
        /// Unlike UpdateNextRun, this always sends LastResult and calls a different procedure.
        /// </summary>
        public void UpdateAttemptFailed(int scheduleID, string lastResult)
        {
            try
            {
                _log.Info("UpdateAttemptFailed - Entering Method");
                List<Parameter> lstParameters = new List<Parameter>()
                     {
                         new Parameter("PKID", SqlDbType.Int, scheduleID),
                         new  Parameter("LastResult", SqlDbType.VarChar, lastResult, -1)
                     };
                _syradex.FetchSP("spUpdateRecurringTask", lstParameters);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
            finally
            {
                _log.Info("UpdateAttemptFailed - Exiting Method");
            }
        }
    }
}

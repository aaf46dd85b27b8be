using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using log4net;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// Processes routes and recurring orders for the given BusinessUnitIDs and time frames.
    /// </summary>
    class PostingTool : Tool, IBatchContact
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PostingTool));
        #region Support Members
        /// <summary>
        /// Stored procedure name for posting routes.
        /// </summary>
        private const string routePostingSP = "spPostContractsByDay";
        /// <summary>
        /// Stored procedure name for posting recurring orders.
        /// </summary>
        private const string recurringOrderPostingSP = "spPostRecurringOrders";
        /// <summary>
        /// The username attached to the posting transactions.
        /// </summary>
        private const string createdBy = "X Stream";

        /// <summary>
        /// The BusinessUnitIDs to commit daatbase changes.
        /// </summary>
        private List<int> BusinessUnits { get; set; }
        /// <summary>
        /// The posting types to commit.
        /// </summary>
        private PostingType PostingTypes { get; set; }
        /// <summary>
        /// The Day Offset for the posting date
        /// </summary>
        private int DayOffset { get; set; }

        /// <summary>
        /// BusinessUnits Setting Key
        /// </summary>
        private const string KEY_BusinessUnits = "BusinessUnits";
        /// <summary>
        /// PostingTypes Setting Key
        /// </summary>
        private const string KEY_PostingTypes = "PostingTypes";
        /// <summary>
        /// DayOffset Setting Key
        /// </summary>
        private const string KEY_DayOffset = "DayOffset";

        /// <summary>
        /// Flags so that both kinds can be selected at once: a setting of "Routed, OnDemand" parses
        /// to 3, and ExportAll then runs both procedures for each unit.
        /// </summary>
        [Flags]
        public enum PostingType
        {
            Routed = 1,
            OnDemand = 2,
        }
        private static ILog Log
        {
            get { return PostingTool._log; }
        }
        #endregion

        #region Execution

        /// <summary>
        /// Updates settings prior to executing the task.
        /// </summary>
        public void UpdateSettings()
        {
            try
            {
                if (Configuration.Settings.ContainsKey(PostingTool.KEY_BusinessUnits))
                {
                    // Magic for parsing and commiting to a list of integers as unique values 
                    char[] arrsplitter = { ',', ';', ' ' }; // This allow split on comma, semi-colon, space
                    // An empty or unparsable value yields an empty list, which does not throw;
                    // ExportAll then posts nothing.
                    string[] arrbusinessunits = Configuration.Settings[PostingTool.KEY_BusinessUnits].Split(arrsplitter);
                    this.BusinessUnits = new List<int>();
                    int outval;
                    foreach (string item in arrbusinessunits)
                    {
                        // Tokens that do not parse are skipped without notice, so "12,,x;7" gives
                        // 12 and 7, and the empty parts left by doubled separators are dropped
                        // too.
                        if (int.TryParse(item, out outval))
                        {
                            this.BusinessUnits.Add(outval);
                        }
                    }

                    // Duplicates are removed and the list is sorted, so each unit is posted only
                    // once and in ascending order; "7,3,7" becomes 3 and 7.
                    if (this.BusinessUnits.Count > 1)
                    {
                        this.BusinessUnits = this.BusinessUnits.Distinct().ToList<int>();
                        this.BusinessUnits.Sort();
                    }
                }
                else
                {
                    throw new Exception(Tool.GetMissingSettingMsg(PostingTool.KEY_BusinessUnits));
                }
                if (Configuration.Settings.ContainsKey(PostingTool.KEY_PostingTypes))
                {
                    // Enum.Parse accepts names in any case or a number, and throws on unknown
                    // names; that exception is logged and rethrown below.
                    this.PostingTypes = (PostingType)Enum.Parse(typeof(PostingType), Configuration.Settings[PostingTool.KEY_PostingTypes], true);
                }
                else
                {
                    throw new Exception(Tool.GetMissingSettingMsg(PostingTool.KEY_PostingTypes));
                }
                if (Configuration.Settings.ContainsKey(PostingTool.KEY_DayOffset))
                {
                    int dayOffset;
                    // A value that does not parse leaves dayOffset at 0, the same as when the key
                    // is absent.
                    int.TryParse(Configuration.Settings[PostingTool.KEY_DayOffset],out dayOffset);
                    this.DayOffset = dayOffset;
                }
                else
                {
                    this.DayOffset = 0;
                }

            }
            catch (Exception ex)
            {
                PostingTool.Log.Error("UpdateSettings", ex);
                throw;
            }
        }
        /// <summary>
        /// Executes the logic defined for this task
        /// </summary>
        /// <returns>String message indicating any fault.</returns>
        public string ExportAll()
        {
            string faulted = null;
            try
            {
                CxtbllAccess Access = new CxtbllAccess();
                DateTime postDate = GeneralUtility.SyradexNow().Date;
                // Negative offsets post to earlier days; with an offset of -1 and a current time
                // of 5 March 14:00, the post date is 4 March 00:00.
                postDate = postDate.AddDays(this.DayOffset);
                foreach (int businessUnitID in this.BusinessUnits)
                {
                    // A failure for one unit is logged and added to the returned message, and the
                    // loop carries on with the next unit.
                    try
                    {
                        // The same parameter list is passed to both procedures for the unit.
                        List<Parameter> paramList = new List<Parameter>();
                        paramList.Add(new Parameter("PostDate", SqlDbType.DateTime, postDate));
                        paramList.Add(new Parameter("BusinessUnitID", SqlDbType.Int, businessUnitID));
                        paramList.Add(new Parameter("CreatedBy", SqlDbType.VarChar, PostingTool.createdBy, 50));

                        // Routes are posted before recurring orders for each unit; if the route
                        // call throws, the recurring orders for that unit are skipped.
                        if ((this.PostingTypes & PostingType.Routed) == PostingType.Routed)
                        {
                            Access.FetchSP(PostingTool.routePostingSP, paramList);
                        }
                        if ((this.PostingTypes & PostingType.OnDemand) == PostingType.OnDemand)
                        {
                            Access.FetchSP(PostingTool.recurringOrderPostingSP, paramList);
                        }
                    }
                    catch (Exception exper)
                    {
                        PostingTool.Log.Error("ExportAll - Posting DB Call", exper);
                        faulted = (faulted == null ? "" : faulted + " ") + string.Format("BusinessUnitID {0}: {1}", businessUnitID, exper.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                PostingTool.Log.Error("ExportAll - Posting", ex);
                // A failure outside the per-unit loop, such as creating the access object or
                // reading the date, is returned as the message.
                faulted = ex.Message;
            }

            return faulted;
        }
        #endregion
    }
}

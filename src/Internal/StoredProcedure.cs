/*
 * Works through the queue of pending stored-procedure actions. Process fetches the entries of type
 * StoredProcedure and turns each entry's JSON Data into a procedure name and VarChar parameters.
 * It then runs that procedure through CxtbllAccess. After each entry, CompleteQueueEntryProcessing
 * either marks it complete or records a failed attempt. Each entry is handled on its own, so a
 * failure in one does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public class StoredProcedure
    {
		private static readonly ILog _log = LogManager.GetLogger(System.Reflection.
			MethodBase.GetCurrentMethod().DeclaringType);
		private static ILog Log { get { return _log; } }
		private void myLog(string message) { this.myLog(message, LordeVan.XStream.Library.Log.LogEntryType.Information); }
		private void myLog(string message, LordeVan.XStream.Library.Log.LogEntryType type)
		{
			string logMsg = string.Format("{0} - {1}", METHOD_NAME, message);
			switch (type)
			{
				case LordeVan.XStream.Library.Log.LogEntryType.Information:
					Log.Info(logMsg);
					break;
				case LordeVan.XStream.Library.Log.LogEntryType.Error:
					Log.Error(logMsg);
					break;
				default:
					break;
			}
		}

		private string METHOD_NAME = "";
        private CxtbllAccess cxt;

        public StoredProcedure()
        {
            cxt = new CxtbllAccess();
        }

		/// <summary>
		/// A null or empty strResult means success, and the entry is marked complete. Any other
		/// text is stored as the last result and NumAttempts goes up by one, so a null count
		/// becomes 1 and a count of 2 becomes 3.
		/// </summary>
		private void CompleteQueueEntryProcessing(DataRow row, string strResult)
		{
			try
			{
				if (string.IsNullOrEmpty(strResult))
				{
					String strSPName = "spMarkQueueEntryComplete";
					List<Parameter> spParams = new List<Parameter>();
					spParams.Add(new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]));
					spParams.Add(new Parameter("@Success", SqlDbType.Bit, 1));

					cxt.FetchSP(strSPName, spParams);
				}
				else
				{
					int attempts = int.Parse(row.IsNull("NumAttempts") ? "0" : row["NumAttempts"].ToString());
					string configType = null;
					if (attempts < 1 && !row.IsNull("ConfigType"))
						configType = row["ConfigType"].ToString();

					String strSPName = "spUpdateQueueEntry";
					List<Parameter> spParams = new List<Parameter>();
					spParams.Add(new Parameter("@QueueId", SqlDbType.Int, row["QueueID"]));
					spParams.Add(new Parameter("@LastAttempted", SqlDbType.DateTime, GeneralUtility.SyradexNow()));
					spParams.Add(new Parameter("@NumAttempts", SqlDbType.Int, attempts + 1));
					spParams.Add(new Parameter("@LastResult", SqlDbType.VarChar, strResult));

					cxt.FetchSP(strSPName, spParams);
				}
			}
			catch (Exception ex)
			{
				// Failures while updating the entry's status are logged but not thrown, so the
				// loop in Process moves on to the next entry.
				Log.Error(ex);
			}
		}

        public void Process()
        {
			try
			{
				String strSPName = "spGetPendingQueueEntries";
				List<Parameter> spParams = new List<Parameter>();
				spParams.Add(new Parameter("@ActionTypes", SqlDbType.Int, ActionTypes.StoredProcedure));
				spParams.Add(new Parameter("@LimitByBeginProcessingTime", SqlDbType.Bit, 1));

				DataSet ds = cxt.FetchSP(strSPName, spParams);

				using (DataTable QueueTable = ds.Tables[0])
				{

					//Process each row
					foreach (DataRow entry in QueueTable.Rows)
					{
						string strResult = null;
						try
						{
							string strSP = "";
							List<Parameter> parms = new List<Parameter>();
							// For example, Data {"SP_Name":"spDoWork","SP_@Id":"5"} calls spDoWork
							// with @Id set to '5'. Keys without either prefix are ignored, and
							// every value is sent as text.
							JObject jObject = JObject.Parse(entry["Data"].ToString());
							foreach (JProperty prop in jObject.Properties())
							{
								if (prop.Name.Equals("SP_Name"))
									strSP = prop.Value.ToString();
								else if (prop.Name.StartsWith("SP_@"))
									parms.Add(new Parameter(prop.Name.Replace("SP_@", "@").ToString(), SqlDbType.VarChar, prop.Value.ToString()));
							}
							// Any exception from parsing Data or running the procedure is caught
							// below and recorded as a failed attempt for this entry.
							cxt.FetchSP(strSP, parms);
						}
						catch (Exception e)
						{
							// Only the queue ID is stored as the entry's result; the exception
							// details go to the log.
							strResult = "Error processing queue row: " + entry["QueueID"].ToString();
							Log.Error(strResult, e);
						}
						CompleteQueueEntryProcessing(entry, strResult);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("High Level Error in Status Alert Process", ex);
			}
        }
    }
}

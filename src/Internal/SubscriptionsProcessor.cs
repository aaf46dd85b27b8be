/*
 * Runs due recurring report subscriptions. Process reads the recurrence tasks through
 * spGetRecurrenceTasksByPKID and logs the prompted tasks as skipped. For each runnable task it
 * fills a bwEventArgs and starts a BackgroundWorker. On that worker thread, Bw_DoWork renders the
 * task's SQL to a PDF or CSV attachment with ReportGenerator, queues the email through
 * QueueOutboundEmail, and updates the task's next run. All Log overloads go through rawLog, which
 * adds the thread name and the calling method's name taken from the stack. The accessor _cxt is
 * created in the constructor and shared by Process and QueueOutboundEmail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using static LordeVan.XStream.Library.Log;
using log4net;
using System.ComponentModel;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// This object is responsible for the processing of Subscriptions.
    /// </summary>
    internal class SubscriptionsProcessor
    {
		//Log4Net
		private static readonly ILog _log = LogManager.GetLogger(System.Reflection.
			MethodBase.GetCurrentMethod().DeclaringType);

        #region LOGGING
        #region ENUM and PROPERTIES
        /// <summary>
        /// Chooses which log4net method rawLog calls. ALL and OFF fall to the default branch and
        /// write nothing.
        /// </summary>
        protected enum LOGLEVEL
        {
            DEBUG,
            INFO,
            WARN,
            ERROR,
            FATAL,
            ALL,
            OFF
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Get's the name of the calling method.  Depth of the call stack needs to be updated if
        //  trying to get the "caller's" caller instead of the actual calling method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetCallingMethodName()
        {
            // Stays empty if the stack walk throws, so the log line then shows a blank method
            // name.
            string name = string.Empty;
            try
            {
                // Counted from here, frame 0 is this method, 1 is rawLog, 2 is the Log overload
                // and 3 is the method that called Log. Adding another wrapper between Log and this
                // method would shift which name is returned.
                StackFrame frame = new StackFrame(3); // Index 0 is for this method,1 for Log method and 2 for the method asking for the logging, 3 will be the method name we want
                name = frame.GetMethod().Name;
            }
            catch (Exception exLogName)
            {
                _log.Warn("WARN: Exception thrown in GetCallingMethodName():", exLogName);
            }
            return (name);
        }
        /// <summary>
        /// logs the exception
        /// </summary>
        /// <param name="ex">the exception</param>
        /// <param name="level">the log level, defaults to LOGLEVEL.ERROR</param>
        protected void Log(Exception ex, LOGLEVEL level = LOGLEVEL.ERROR)
        {
            // Uses the exception's message as the text and also passes the exception itself, so
            // log4net can record its stack trace.
            rawLog(ex.Message, level, ex);
        }

        /// <summary>
        /// Genric logging method that determines the method calling and the level of the log
        /// Log4net then logs the message passed to it
        /// </summary>
        /// <param name="message">the message to be logged, defaults to string.Empty</param>
        /// <param name="level">the log level, defaults to LOGLEVEL.INFO</param>
        /// <param name="ex">the exception that is causing the error if applicable, defaults to null</param>
        protected void Log(string message, LOGLEVEL level = LOGLEVEL.INFO, Exception ex = null)
        {
            rawLog(message, level, ex);
        }

        /// <summary>
        /// private helper method that constructs the string to send to the logger.
        /// </summary>
        /// <param name="message">the log message</param>
        /// <param name="level">the log level</param>
        /// <param name="ex">the exception</param>
        private void rawLog(string message, LOGLEVEL level, Exception ex)
        {
            // Must be called directly from a Log overload, so that the fixed stack depth lands on
            // the right caller.
            string method = GetCallingMethodName();
            // For example, on a thread named Worker1 called from Process, the line reads "Worker1:
            // Process - message". An unnamed thread leaves the prefix empty.
            string logMessage = String.Format("{0}: {1} - {2}", Thread.CurrentThread.Name, method, message);
            switch (level)
            {
                case LOGLEVEL.DEBUG:
                _log.Debug(logMessage, ex);
                    break;
                   
                case LOGLEVEL.INFO:
                    _log.Info(logMessage, ex);
                    break;
                    
                case LOGLEVEL.WARN:
                    _log.Warn(logMessage, ex);
                    break;
                    
                case LOGLEVEL.ERROR:
                    _log.Error(logMessage, ex);
                    break;
                    
                case LOGLEVEL.FATAL:
                    _log.Fatal(logMessage, ex);
                    break;
                    
              default:
                    break;
            }
        }
        #endregion
        #endregion

        #region HELPER METHODS

        /// <summary>
        /// Queues one message through spInsertMailOutbox. Any failure is logged and then rethrown
        /// to the caller, which is Bw_DoWork here.
        /// </summary>
        private void QueueOutboundEmail(string emailAddress, string subject, string body, string ccEmailAddress, string returnEmail, string returnName, byte[] attachment, string attachmentName)
        {
            try
            {
                // Logs the full body, but only whether an attachment is present, not its bytes.
                Log(string.Format("Entering Method, emailAddress: {0}, subject: {1}, body: {2}, ccEmailAddress: {3}, returnEmail: {4}, returnName: {5}, attachment: {6}, attachmentName: {7}", emailAddress, subject, body, ccEmailAddress, returnEmail, returnName, (attachment != null), attachmentName));

                // Both a recipient and a body are required. If either is null or empty, nothing is
                // queued and only a log line is written.
                if (!string.IsNullOrEmpty(emailAddress) && !string.IsNullOrEmpty(body))
                {
                    String strSPName = "";
                    List<Parameter> spParams = new List<Parameter>();

                    strSPName = "spInsertMailOutbox";
                    spParams.Add(new Parameter("@ReturnEmailAddress", SqlDbType.VarChar, returnEmail));
                    spParams.Add(new Parameter("@ReturnName", SqlDbType.VarChar, returnName));
                    spParams.Add(new Parameter("@ToEmail", SqlDbType.VarChar, emailAddress));
                    spParams.Add(new Parameter("@Subject", SqlDbType.VarChar, subject));
                    spParams.Add(new Parameter("@Body", SqlDbType.VarChar, body));
                    spParams.Add(new Parameter("@CCEmailAddress", SqlDbType.VarChar, ccEmailAddress));
                    // The attachment and its file name are added together, and only when
                    // attachment bytes exist.
                    if (attachment != null)
                    {
                        spParams.Add(new Parameter("@Attachment", SqlDbType.VarBinary, attachment, -1));
                        spParams.Add(new Parameter("@AttachmentFileName", SqlDbType.VarChar, attachmentName));
                    }

                    _cxt.FetchSP(strSPName, spParams);
                    Log("Email queued");
                }
                else
                {
                    Log("No email address or body specified");
                }
            }
            catch (Exception e)
            {
                Log(e);
                throw;
            }
            finally
            {
                Log("Exiting Method");
            }
        }
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Shared by Process and, through QueueOutboundEmail, by every background worker this class
        /// starts.
        /// </summary>
        private CxtbllAccess _cxt;
        public SubscriptionsProcessor()
        {
            try
            {
                _cxt = new CxtbllAccess();
            }
            catch (Exception ex)
            {
                // A failed accessor setup is logged and rethrown, so no processor is built without
                // an accessor.
                Log(String.Format("Failed to created cxtbllAccess, error: {0}", ex.Message), LOGLEVEL.ERROR, ex);
                throw;
            }
        }
        #endregion

        #region INTERNAL PROVIDER
        public void Process()
        {
            try
            {
				Log("Entering Method");

                List<Parameter> spParameters = new List<Parameter>();
                spParameters.Add(new Parameter("@ImportExportConfigPKID", SqlDbType.Int, -3));

                DataSet dsRecords;
                // The DataSet is disposed when the block ends. Both filtered passes read its first
                // table through the same DataView.
                using (dsRecords = _cxt.FetchSP("spGetRecurrenceTasksByPKID", spParameters))
                {
                    DataView dv = dsRecords.Tables[0].DefaultView;

                    // First pass: due tasks that have prompts are only reported as warnings and
                    // are never run.
                    dv.RowFilter = "RunNow=1 AND Prompts=1 AND QueryDefinitionID IS NOT NULL AND SQLText IS NOT NULL";
                    // ToTable copies the filtered rows only so they can be counted.
                    Log(String.Format("Invalid queries: {0}", dv.ToTable().Rows.Count));

                    foreach (DataRowView drv in dv)
                    {
                        // Picks a label for the warning: the query's name, else its ID, else the
                        // literal text "Query Definition ID".
                        string queryID = drv["QueryDefinition"] != null && !string.IsNullOrWhiteSpace(drv["QueryDefinition"].ToString()) ? drv["QueryDefinition"].ToString() : (drv["QueryDefinitionID"] != null && !string.IsNullOrWhiteSpace(drv["QueryDefinitionID"].ToString()) ? drv["QueryDefinitionID"].ToString() : "Query Definition ID");
                        Log(String.Format("{0} - has illegal commands in it, this query will not be processed.", queryID), LOGLEVEL.WARN);
                    }

                    // Second pass: only due, prompt-free tasks with an email address, a query
                    // definition and SQL text are run. Rows that match neither filter are skipped
                    // without a log line.
                    dv.RowFilter = "RunNow=1 AND Prompts=0 AND Email IS NOT NULL AND QueryDefinitionID IS NOT NULL AND QueryDefinition IS NOT NULL AND SQLText IS NOT NULL";
                    Log(String.Format("CustomReportFormatID queries: {0}", dv.ToTable().Rows.Count));

                    foreach (DataRowView drv in dv)
                    {
                        // PKID is parsed through its text, so a database null gives an empty
                        // string that Convert rejects. That exception falls outside the inner try
                        // and ends the whole run through the outer catch.
                        int pkId = Convert.ToInt32(drv["PKID"].ToString());
                        this.Log(String.Format("Processing PKID: {0}",   pkId));
                        string processingErrorMsg = "";

                        try
                        {
							// Copies every value the worker needs into args, so the worker relies
							// only on this object and not on the DataRowView.
							bwEventArgs args = new bwEventArgs();
							args.Connection = CxtbllAccess.getConnectionString();
							args.Instance = CxtbllAccess.Instance;
							args.PKID = pkId;
							args.AttachmentName = !string.IsNullOrWhiteSpace(drv["QueryDefinition"].ToString()) ? drv["QueryDefinition"].ToString() : "Attached Report";
							// The [EmailFindResultsNote] placeholder is replaced by a single space
							// in the email body.
							args.MessageFormat = drv["MessageFormat"].ToString().Replace("[EmailFindResultsNote]", " ");
							// An empty CustomReportFormatID later makes the worker produce a CSV
							// instead of a PDF.
							args.CustomReportFormatID = drv["CustomReportFormatID"] != null && !string.IsNullOrWhiteSpace(drv["CustomReportFormatID"].ToString()) ? drv["CustomReportFormatID"].ToString() : "";
							args.SQL = drv["SQLText"].ToString();
							//Scrub SQL of Æ - from report with replaced prompt
							args.SQL = (new Regex("ÆÆ", RegexOptions.IgnoreCase | RegexOptions.Multiline)).Replace(args.SQL, "");
							bool sendEmail = true;
							// The true default survives only if the value is null. bool.TryParse
							// sets the flag to false on any text it cannot parse, so "True" stays
							// true, while a database null (empty text) or "yes" becomes false.
							if (drv["SendEmailNoData"] != null)
								bool.TryParse(drv["SendEmailNoData"].ToString(), out sendEmail);
							args.SendEmailNoData = sendEmail;
							args.Email = drv["Email"].ToString();
							args.EmailSubject = drv["EmailSubject"].ToString();
							args.ReturnEmailAddress = drv["ReturnEmailAddress"].ToString();
							args.ReturnEmailName = drv["ReturnEmailName"].ToString();

							// Each task gets its own BackgroundWorker, and the loop does not wait
							// for it. Reports for several tasks can therefore be built at the same
							// time and may finish after Process returns.
							BackgroundWorker bw = new BackgroundWorker();
							bw.DoWork +=
								new DoWorkEventHandler(Bw_DoWork);
							bw.RunWorkerAsync(args);
                        }
                        catch (Exception e)
                        {
                            // Only errors raised while filling args or starting the worker land
                            // here; failures during the report run are caught inside Bw_DoWork.
                            this.Log(e, LOGLEVEL.WARN);
                            processingErrorMsg = string.Format("Send Email failed, error: {0}", e.Message);
						}
                        finally
                        {
                            // This runs for every row whose PKID parsed, and the message passed on
                            // reflects only the setup step above. Bw_DoWork calls UpdateNextRun
                            // again later with the outcome of its own run.
                            if (pkId != 0) //PKID was read from the DB at all iterations in the foreach loop
                            {
								this.Log(String.Format("Before UpdateNextRun, _cxt != null: {0}, CxtbllAccess.getConnectionString: {1}",
									(_cxt != null), (_cxt != null ? CxtbllAccess.getConnectionString() : "")	));
                                // Uses Recurrence's parameterless constructor, while the worker
                                // passes its connection string and instance explicitly.
                                Recurrence r = new Recurrence();
                                r.UpdateNextRun(pkId, processingErrorMsg);
                            }

                            this.Log("Exiting Method");
                        }
                    }
                }
			}
			catch (Exception exceptionThrown)
			{
				// Errors from fetching the tasks or parsing a PKID are logged and rethrown to the
				// caller of Process.
				Log(exceptionThrown, LOGLEVEL.ERROR);
				throw;
			}
			finally
			{
                Log("Exiting Method");
            }
        }

		/// <summary>
		/// Runs on the worker thread with the bwEventArgs given to RunWorkerAsync. It catches its
		/// own exceptions and keeps their message so that UpdateNextRun can store it.
		/// </summary>
		void Bw_DoWork(object sender, DoWorkEventArgs e)
		{
			string processingErrorMsg = string.Empty;

			var args = e.Argument as bwEventArgs;


			ReportGenerator rg = null;
			try
			{
				Log(String.Format("Entering Method, processing PKID: {0}, cxt.Connection {1}, cxt.Instance: {2}", args.PKID, args.Connection, args.Instance));

				byte[] attachment = null;

				// Built from the copied connection string and instance rather than from the shared
				// _cxt.
				rg = new ReportGenerator(args.Connection, args.Instance);
				if (!string.IsNullOrWhiteSpace(args.CustomReportFormatID))
				{
					// For example, an AttachmentName of "Sales" becomes "Sales.pdf" when a report
					// format ID is set, and "Sales.csv" in the branch below when it is not.
					args.AttachmentName += ".pdf";
					attachment = rg.RunActiveReportPDF(args.CustomReportFormatID, new string[] { args.SQL });
					if (attachment != null)
						this.Log(String.Format("Created PDF, attachment: {0}", attachment.Length));
				}
				else
				{
					args.AttachmentName += ".csv";
					attachment = rg.GenerateCSV(new string[] { args.SQL });
					if (attachment != null)
						this.Log(String.Format("Created CSV, attachment: {0}", attachment.Length));
				}

				// With SendEmailNoData set, the email is queued even without an attachment; the
				// file name is then empty and QueueOutboundEmail adds no attachment parameters.
				// Without the flag, a null attachment means no email at all.
				if (args.SendEmailNoData)
					QueueOutboundEmail(args.Email, args.EmailSubject, args.MessageFormat, "", args.ReturnEmailAddress, args.ReturnEmailName, attachment, ((attachment != null) ? args.AttachmentName : "")); //post even if no results were found for the query
				else if (attachment != null)
					QueueOutboundEmail(args.Email, args.EmailSubject, args.MessageFormat, "", args.ReturnEmailAddress, args.ReturnEmailName, attachment, args.AttachmentName);
				else
					this.Log(String.Format("Did not send email for PKID: {0}, because no attachment was generated and this was configured not to send an email if there is no attachment created.", args.PKID));

			}
			catch (Exception exceptionThrown)
			{
				Log(exceptionThrown, LOGLEVEL.WARN);
				// This message is what UpdateNextRun receives; it stays empty when the run
				// succeeds.
				processingErrorMsg = string.Format("Send Email failed, error: {0}", exceptionThrown.Message);
			}
			finally
			{
				rg = null;
				if (args.PKID != 0) //PKID was read from the DB at all iterations in the foreach loop
				{
					this.Log(String.Format("Before UpdateNextRun, args.Connection: {0}, args.Instance: {1}",
							args.Connection, args.Instance));

					// Records the run's outcome for this task whether or not the report and the
					// email succeeded.
					Recurrence r = new Recurrence(args.Connection, args.Instance);
					r.UpdateNextRun(args.PKID, processingErrorMsg);

				}
				this.Log(String.Format("Exiting Method, processing complete PKID: {0}", args.PKID));
			}
		}



        #endregion

    }
}

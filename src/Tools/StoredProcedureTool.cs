using System;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// Handles executing stored procedures.
    /// </summary>
    /// <remarks>Do not use with tools that have their own ExportAll() method.</remarks>
    public class StoredProcedureTool : Tool, IBatchContact
    {
        #region Support Fields
        /// <summary>
        /// The StoredProcedure Settings Key
        /// </summary>
        private const string KEY_StoredProcedure = "StoredProcedure";
        #endregion

        #region Setup
        /// <summary>
        /// Gets or sets the name of the stored procedure to run.
        /// </summary>
        public string StoredProcedure { get; set; }

        /// <summary>
        /// Updates settings prior to executing the task.
        /// </summary>
        public void UpdateSettings()
        {
            
            if (Configuration.Settings.ContainsKey(StoredProcedureTool.KEY_StoredProcedure))
            {
                this.StoredProcedure = this.Configuration.Settings[KEY_StoredProcedure];
            }
            else
            {
                throw new Exception(Tool.GetMissingSettingMsg(StoredProcedureTool.KEY_StoredProcedure));
            }

        }
        #endregion

        #region Execution
        /// <summary>
        /// Executes the task.
        /// </summary>
        /// <returns>Error message, if appropriate.</returns>
        public string ExportAll()
        {
            string message = null;
            CxtbllAccess access = new CxtbllAccess();
            try
            {
                // The setting is run as a SQL command text, not as a procedure name.
                access.FetchNonSP(StoredProcedure);
            }
            catch (Exception e)
            {
                // Any database failure is wrapped as non-fatal, so the failure is raised to the
                // caller without ending the whole run.
                throw new nonFatalPluginException(e);
            }
            return message;

        }
        #endregion
    }
}

/*
 * Routes pending queue entries of the QueuePostProcessor action type. UpdateSettings builds a map
 * from host-like setting keys to config type names. ExportAll needs that map: it reads the pending
 * entries and either re-queues each one for configuration mapping or marks it complete. The
 * returned message is always empty.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LordeVan.XStream.Library.Tools
{
    class QueuePostProcessorTool : Tool, IBatchContact
    {
        #region Members
        private Dictionary<string, string> mappings;
        #endregion
        #region public methods
        /// <summary>
        /// Method for updating settings based on defaults parameters of the task.
        /// </summary>
        public void UpdateSettings()
        {
            //Expected will be host/url with group as selectbox to map host/url for specific group name to handle
            mappings = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kvp in Configuration.Settings)
            {
                // A key counts when Uri.CheckHostName does not return Unknown. That holds for
                // DNS-style names, including any plain single word, and for IPv4 or IPv6 text. The
                // key's value must also be non-blank.
                if (Uri.CheckHostName(kvp.Key) != UriHostNameType.Unknown && kvp.Value.Trim() != string.Empty)
                    mappings.Add(kvp.Key, kvp.Value);
            }
        }

        public string ExportAll()
        {
            string message = string.Empty;
            CxtbllAccess dbCall = new CxtbllAccess();
            using (DataTable data = dbCall.FetchSP("spGetPendingQueueEntries", new List<Parameter>(){new Parameter("ActionTypes",SqlDbType.VarChar,ActionTypes.QueuePostProcessor.ToString("d"),100)}).Tables[0])
            {
                foreach (DataRow row in data.Rows)
                {
                    string url = row["URL"].ToString();
                    List<Parameter> parameters = new List<Parameter>();
                    // The URL column must equal a mapping key exactly, with case counted. An entry
                    // with no mapping is marked complete as successful.
                    if (mappings.ContainsKey(url))
                    {
                        parameters.Add(new Parameter("queueId", SqlDbType.Int, row["QueueID"]));
                        parameters.Add(new Parameter("actionType", SqlDbType.Int, ActionTypes.ConfigurationToMapping));
                        parameters.Add(new Parameter("ConfigType", SqlDbType.VarChar, mappings[url],15));
                        dbCall.FetchSP("spUpdateQueueEntry", parameters);
                    }
                    else
                    {
                        parameters.Add(new Parameter("queueId", SqlDbType.Int, row["QueueID"]));
                        parameters.Add(new Parameter("Success", SqlDbType.Bit, true));
                        dbCall.FetchSP("spMarkQueueEntryComplete", parameters);
                    }
                }
            }
            return message;
        }
        #endregion
    }
}

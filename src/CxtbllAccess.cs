/*
 * Resolves a SQL Server connection string from machine registry settings and runs queries through
 * it, returning ADO.NET DataSets or DataTables. LoadInstances reads the settings through
 * LoadRegistrySettings and builds one candidate string per instance with GetConnectionString. It
 * keeps a candidate only if ValidConnectionString can open it and read tblprofile. The instance
 * list and connection map are static and shared by all threads, while the chosen instance, its
 * connection string and the timeout override are per thread. Each Fetch method opens its own
 * SqlConnection from the current thread's string, applies Timeout to the adapter commands and
 * fills a new result; on failure it logs the command text and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Text;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace LordeVan.XStream.Library
{    
    /// <summary>
    /// Instances hold no per-object data; every constructor and Fetch call works on the static and
    /// thread-static members below, so two objects on one thread share the same instance and
    /// connection string.
    /// </summary>
    public class CxtbllAccess
    {
        /// <summary>
        /// One logger shared by all instances and threads of this class.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CxtbllAccess));
        /// <summary>
        /// Process-wide flag: once the first SqlException from ValidConnectionString has been
        /// logged, later connection failures return false silently, and nothing here resets it.
        /// </summary>
        private static bool ConnectionErrorLogged = false;

        // set the SQL Query Timeout to 10 minutes
        public const int DEFAULT_TIMEOUT = 600;
        /// <summary>
        /// Thread-static with no initializer, so each thread starts at 0, which means no override;
        /// only a positive value replaces DEFAULT_TIMEOUT.
        /// </summary>
        [ThreadStatic]
        public static int OverrideQueryTimeout;

        /// <summary>
        /// Seconds applied as CommandTimeout to every adapter command; e.g. an override of 30 gives
        /// 30, while 0 or -5 falls back to 600.
        /// </summary>
        public int Timeout
        {
            get
            {
                if (OverrideQueryTimeout > 0)
                {
                    return OverrideQueryTimeout;
                }
                return DEFAULT_TIMEOUT;
            }
        }

        // sql server connection string for the chosen instance
        [ThreadStatic]
        private static string _SyradexConnString;
        /// <summary>
        /// Per-thread cache of the active connection string; when it is empty and the machine is
        /// not hosted, reading Instance may pick the only loaded instance, and its string is then
        /// taken from the shared map. When Hosted is true, it returns whatever this thread set,
        /// which may be null.
        /// </summary>
        private static string SyradexConnString
        {
            get
            {
                if (String.IsNullOrEmpty(_SyradexConnString) && !Hosted)
                {
                    _SyradexConnString = dConnectionStrings[Instance];
                }
                return _SyradexConnString;
            }
            set
            {
                _SyradexConnString = value;
            }
        }

        /// <summary>
        /// Bypasses the instance lookup entirely: the string is used as given for this thread only,
        /// without validation.
        /// </summary>
        public static void setConnectionString(string value)
        {
            SyradexConnString = value;
        }

        /// <summary>
        /// Reading may trigger instance selection and, through SQLServerInstances, a registry load
        /// on first use.
        /// </summary>
        public static string getConnectionString()
        {
            return SyradexConnString;
        }

        // sql server instance name
        [ThreadStatic]
        private static string _Instance;
        /// <summary>
        /// Alias for the shared logger.
        /// </summary>
        private static log4net.ILog Log
        {
            get { return _log; }
        }


        /// <summary>
        /// Selecting an instance also switches this thread's connection string, so later Fetch
        /// calls on the thread go to that server.
        /// </summary>
        public static string Instance
        {
            set
            {
                // Reading SQLServerInstances loads instances if the list is empty, so an unknown
                // name fails only after a load attempt; matching is case-sensitive because
                // List.Contains uses ordinal string equality.
                if (SQLServerInstances.Contains(value))
                {
                    _Instance = value;

                    SyradexConnString = dConnectionStrings[_Instance];
                }
                else
                {
                    throw new Exception("Instance name not found.");
                }
            }
            // Lazily resolves the instance for this thread.
            get
            {
                // In hosted mode no default is chosen and null may be returned, so hosted callers
                // must set Instance or the connection string themselves.
                if (String.IsNullOrEmpty(_Instance) && !Hosted)
                {
                    // With exactly one valid instance it is picked automatically; with zero or
                    // several, a non-hosted thread must set Instance first or this throws.
                    if (SQLServerInstances.Count == 1)
                    {
                        _Instance = SQLServerInstances[0];
                        SyradexConnString = dConnectionStrings[_Instance];
                        return _Instance;
                    }
                    else
                    {
                        throw new Exception("Instance name not set.");
                    }

                }
                return _Instance;
            }
        }

        /// <summary>
        /// Ensures the instance list is populated before any Fetch call.
        /// </summary>
        public CxtbllAccess()
        {
            Initialize();

            // Reading SQLServerInstances already loads when the list is empty; if that load found
            // no valid instance, LoadInstances runs once more here.
            if (SQLServerInstances == null || SQLServerInstances.Count < 1)
            {
                LoadInstances();
            }
        }

        /// <summary>
        /// Chains to the default constructor so instances are loaded before the name is checked by
        /// the Instance setter.
        /// </summary>
        public CxtbllAccess(string strInstance)
            : this()
        {
            Instance = strInstance;
        }

        /// <summary>
        /// Registers a caller-supplied connection string without reading the registry or validating
        /// it; the static list and map are changed for all threads.
        /// </summary>
        public CxtbllAccess(string connectionString, string instance)
        {

            // Creating the list here makes SQLServerInstances non-empty, so the Instance setter
            // below does not trigger a registry load.
            if (lstSQLServerInstances == null)
                lstSQLServerInstances = new List<string>();

            if (!lstSQLServerInstances.Contains(instance))
                lstSQLServerInstances.Add(instance);

            // An existing mapping wins: if the instance name is already present, the new
            // connection string is ignored.
            if (!dConnectionStrings.ContainsKey(instance))
                dConnectionStrings.Add(instance, connectionString);

            Instance = instance;
        }

        /// <summary>
        /// Called by the default constructor; currently has no body.
        /// </summary>
        public void Initialize()
        {
        }
        
        /// <summary>
        /// Runs the same text command as FetchGenericDataTableSP and converts the resulting table
        /// to an ADODB recordset through the shared utility.
        /// </summary>
        [Obsolete("DO NOT USE THIS FOR NEW FUNCTIONALITY. USE FetchSP or FetchNonSP instead. If you need the output in ADODB format, convert using RecordsetFromDataTable static function. ")]
        public ADODB.Recordset FetchGenericRecordsetSP(string[] strParams)
        {
            _log.Debug("CxtbllAccess FetchGenericRecordsetSP begin.");
            ADODB.Recordset retValue = RecordsetFromDataTable(FetchGenericDataTableSP(strParams));
            _log.Debug("CxtbllAccess FetchGenericRecordsetSP complete.");
            return retValue;
        }

        /// <summary>
        /// Thin static wrapper over the shared database utility conversion.
        /// </summary>
        public static DataTable DataTableFromRecordSet(ADODB.Recordset rs)
        {
            return LordeVan.Utilities.Database.DatabaseUtility.DataTableFromRecordSet(rs);
        }

        public static ADODB.Recordset RecordsetFromDataTable(DataTable dtSource)
        {
            return LordeVan.Utilities.Database.DatabaseUtility.RecordsetFromDataTable(dtSource);
        }

        /// <summary>
        /// Builds command text from the array and fills a DataSet with every result set the batch
        /// returns.
        /// </summary>
        public DataSet FetchGenericDataSetSP(string[] strParams)
        {
            DataSet ds = new DataSet();

            // do nothing if no parameters passed
            if (strParams == null || strParams.Length == 0)
                return ds;

            string strCmd = null;

            // Example: {"uspGet", "1", "'a'"} yields "uspGet 1 , 'a'"; elements are inserted
            // verbatim, so each one must already be valid T-SQL text, including quotes.
            if (strParams.Length > 0)
            {
                if (strParams.Length > 1)
                {
                    strCmd = strParams[0] + " " + strParams[1];  // add parameters to CmdText

                    for (int index = 2; index < strParams.Length; index++)
                    {
                        strCmd += " , " + strParams[index];
                    }
                }
                else
                    strCmd = strParams[0];
            }




            //Create Required Objects 
            SqlConnection cnn = null;


            // use a try block that only deals with creating objects etc
            try
            {
                // A new connection is created per call; Fill opens it if it is closed and closes
                // it afterwards, and the finally block closes it again if it is still open.
                cnn = new SqlConnection();
                cnn.ConnectionString = SyradexConnString;

                using (SqlDataAdapter da = new SqlDataAdapter(strCmd, cnn))
                {
                    // The string-based adapter constructor creates only SelectCommand, so the
                    // other three checks find null and are skipped.
                    if (da.SelectCommand != null)
                        da.SelectCommand.CommandTimeout = Timeout;

                    if (da.DeleteCommand != null)
                        da.DeleteCommand.CommandTimeout = Timeout;

                    if (da.InsertCommand != null)
                        da.InsertCommand.CommandTimeout = Timeout;

                    if (da.UpdateCommand != null)
                        da.UpdateCommand.CommandTimeout = Timeout;

                    // Each result set becomes its own table, named Table, Table1 and so on.
                    da.Fill(ds);
                }
            }
            catch (Exception e)
            {


                // log exception
                string strMessage = String.Empty;
                if (strCmd != null)
                {
                    strMessage += Environment.NewLine;
                    strMessage += "CMD: " + strCmd;       // output command string
                }
                strMessage += Environment.NewLine + "Returned error: " + e.Message + Environment.NewLine;  // append error message
                // Logs the exact command text so the failing batch can be reproduced; the partial
                // DataSet is then disposed and the original exception is rethrown with its stack
                // intact.
                _log.Error(strMessage, e);
                ds.Dispose();
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the connection is released either way.
                if (cnn != null)
                {
                    if (cnn.State != ConnectionState.Closed)
                        cnn.Close();

                    cnn.Dispose();
                }
            }

            return ds;
        }

        /// <summary>
        /// Same command building as FetchGenericDataSetSP, but Fill into a DataTable keeps only the
        /// first result set.
        /// </summary>
        public DataTable FetchGenericDataTableSP(string[] strParams)
        {
            DataTable dtbl = new DataTable();

            // do nothing if no parameters passed
            if (strParams == null || strParams.Length == 0)
                return dtbl;

            string strCmd = null;

            if (strParams.Length > 0)
            {
                if (strParams.Length > 1)
                {
                    //add spname only
                    strCmd = strParams[0] + " " + strParams[1];  

                    //add parameters to CmdText
                    for (int index = 2; index < strParams.Length; index++)
                    {
                        strCmd += " , " + strParams[index];
                    }
                }

                else
                    strCmd = strParams[0];
            }

           

            //Create Required Objects 
            SqlConnection cnn = null;


            // use a try block that only deals with creating objects etc
            try
            {
                cnn = new SqlConnection();
                cnn.ConnectionString = SyradexConnString;

                using (SqlDataAdapter da = new SqlDataAdapter(strCmd, cnn))
                {
                    if (da.SelectCommand != null)
                        da.SelectCommand.CommandTimeout = Timeout;

                    if (da.DeleteCommand != null)
                        da.DeleteCommand.CommandTimeout = Timeout;

                    if (da.InsertCommand != null)
                        da.InsertCommand.CommandTimeout = Timeout;

                    if (da.UpdateCommand != null)
                        da.UpdateCommand.CommandTimeout = Timeout;
                    
                    // Later result sets from the batch are discarded.
                    da.Fill(dtbl);
                }
            }
            catch (Exception e)
            {
                // log exception
                string strMessage = String.Empty;
                if (strCmd != null)
                {
                    strMessage += Environment.NewLine;
                    strMessage += "CMD: " + strCmd;       // output command string
                }
                strMessage += Environment.NewLine + "Returned error: " + e.Message + Environment.NewLine;  // append error message
                _log.Error(strMessage, e);
                dtbl.Dispose();
                throw;
            }
            finally
            {
                if (cnn != null)
                {
                    if (cnn.State != ConnectionState.Closed)
                        cnn.Close();

                    cnn.Dispose();
                }
            }

            return dtbl;
        }

        /// <summary>
        /// Runs a parameterized text command, forcing an EXEC prefix, and returns the first result
        /// set.
        /// </summary>
        [Obsolete("DO NOT USE THIS FOR NEW FUNCTIONALITY. USE FetchSP or FetchNonSP instead.")]
        public DataTable FetchGenericDataTableParameterized(string sql, List<Parameter> parameters)
        {
            DataTable dtbl = new DataTable();

            // do nothing if no parameters passed
            if (string.IsNullOrEmpty(sql))
                return dtbl;

            sql = sql.Trim(); //Trim off leading and trailing space
            // The check looks for "EXEC" anywhere in the text, ignoring case; e.g. "uspLoad @a"
            // becomes "EXEC uspLoad @a", but "uspExecute @a" is left unchanged because it contains
            // "Exec".
            if (sql.IndexOf("EXEC", StringComparison.OrdinalIgnoreCase) == -1)
                sql = "EXEC " + sql; //always attempt to execute sp

            //Create Required Objects 
            SqlCommand cmd = null;
            SqlConnection cnn = null;
            
            // use a try block that only deals with creating objects etc
            try
            {
                cnn = new SqlConnection();
                cnn.ConnectionString = SyradexConnString;
                // CommandType stays Text, so every parameter must be referenced by name inside the
                // SQL text.
                cmd = new SqlCommand(sql, cnn);

                // A null parameters list throws inside the try, so it is logged and rethrown like
                // a database error.
                foreach (Parameter p in parameters)
                {
                    // A size of 0 uses the Add overload without size, leaving the provider to
                    // infer it; any other size is passed through.
                    if (p.size == 0)
                    {
                        cmd.Parameters.Add(p.parameterName, p.type).Value = p.value;
                    }
                    else
                    {
                        cmd.Parameters.Add(p.parameterName, p.type, p.size).Value = p.value;
                    }
                }

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    if (da.SelectCommand != null)
                        da.SelectCommand.CommandTimeout = Timeout;

                    if (da.DeleteCommand != null)
                        da.DeleteCommand.CommandTimeout = Timeout;

                    if (da.InsertCommand != null)
                        da.InsertCommand.CommandTimeout = Timeout;

                    if (da.UpdateCommand != null)
                        da.UpdateCommand.CommandTimeout = Timeout;

                   
                    da.Fill(dtbl);
                }
            }
            catch (Exception e)
            {
                // If the connection or command could not be created, cmd is null; ToReadableString
                // then catches the resulting exception and returns empty text, so the log still
                // records the error message.
                string strMessage = ToReadableString(cmd);  // output command string
                strMessage += Environment.NewLine + "Returned error: " + e.Message + Environment.NewLine;  // append error message
                _log.Error(strMessage, e);
                dtbl.Dispose();
                throw;
            }
            finally
            {
                if (cnn != null)
                {
                    if (cnn.State != ConnectionState.Closed)
                        cnn.Close();

                    cnn.Dispose();
                }

                // The command is disposed after the connection, in both success and failure paths.
                cmd?.Dispose();
            }

            return dtbl;
        }


        /// <summary>
        /// Stored-procedure call with no parameters; sql must be the procedure name only.
        /// </summary>
        public DataSet FetchSP(string sql)
        {
            return FetchSP(sql, new List<Parameter>());
        }

        /// <summary>
        /// Plain text command with no parameters.
        /// </summary>
        public DataSet FetchNonSP(string sql)
        {
            return FetchNonSP(sql, new List<Parameter>());
        }

        /// <summary>
        /// Runs sql as a text batch and returns every result set; empty or null sql returns an
        /// empty DataSet without touching the database.
        /// </summary>
        public DataSet FetchNonSP(string sql, List<Parameter> parameters)
        {
            DataSet dSet = new DataSet();

            // do nothing if no parameters passed
            if (string.IsNullOrEmpty(sql))
                return dSet;

            // Trimming also matters for FetchSP, where leading or trailing spaces would become
            // part of the procedure name.
            sql = sql.Trim(); //Trim off leading and trailing space

            //Create Required Objects 
            SqlCommand cmd = null;
            SqlConnection cnn = null;

            // use a try block that only deals with creating objects etc
            try
            {
                cnn = new SqlConnection();
                cnn.ConnectionString = SyradexConnString;
                cmd = new SqlCommand(sql, cnn);

                foreach (Parameter p in parameters)
                {
                    if (p.size == 0)
                    {
                        cmd.Parameters.Add(p.parameterName, p.type).Value = p.value;
                    }
                    else
                    {
                        cmd.Parameters.Add(p.parameterName, p.type, p.size).Value = p.value;
                    }
                }

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    if (da.SelectCommand != null)
                        da.SelectCommand.CommandTimeout = Timeout;

                    if (da.DeleteCommand != null)
                        da.DeleteCommand.CommandTimeout = Timeout;

                    if (da.InsertCommand != null)
                        da.InsertCommand.CommandTimeout = Timeout;

                    if (da.UpdateCommand != null)
                        da.UpdateCommand.CommandTimeout = Timeout;

                    da.Fill(dSet);
                }
            }
            catch (Exception e)
            {
                string strMessage = ToReadableString(cmd);  // output command string
                strMessage += Environment.NewLine + "Returned error: " + e.Message + Environment.NewLine;  // append error message
                _log.Error(strMessage, e);
                dSet.Dispose();
                throw;
            }
            finally
            {
                if (cnn != null)
                {
                    if (cnn.State != ConnectionState.Closed)
                        cnn.Close();

                    cnn.Dispose();
                }

                cmd?.Dispose();
            }

            return dSet;
        }

        /// <summary>
        /// Same as the Parameter overload, except the caller's SqlParameter objects are attached to
        /// the command directly rather than rebuilt.
        /// </summary>
        public DataSet FetchNonSP(string sql, List<SqlParameter> parameters)
        {
            DataSet dSet = new DataSet();

            // do nothing if no parameters passed
            if (string.IsNullOrEmpty(sql))
                return dSet;

            sql = sql.Trim(); //Trim off leading and trailing space

            //Create Required Objects 
            SqlCommand cmd = null;
            SqlConnection cnn = null;

            // use a try block that only deals with creating objects etc
            try
            {
                cnn = new SqlConnection();
                cnn.ConnectionString = SyradexConnString;
                cmd = new SqlCommand(sql, cnn);

                // A null list throws here and is logged and rethrown through the catch below.
                foreach (SqlParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    if (da.SelectCommand != null)
                        da.SelectCommand.CommandTimeout = Timeout;

                    if (da.DeleteCommand != null)
                        da.DeleteCommand.CommandTimeout = Timeout;

                    if (da.InsertCommand != null)
                        da.InsertCommand.CommandTimeout = Timeout;

                    if (da.UpdateCommand != null)
                        da.UpdateCommand.CommandTimeout = Timeout;

                    da.Fill(dSet);
                }
            }
            catch (Exception e)
            {
                string strMessage = ToReadableString(cmd);  // output command string
                strMessage += Environment.NewLine + "Returned error: " + e.Message + Environment.NewLine;  // append error message
                _log.Error(strMessage, e);
                dSet.Dispose();
                throw;
            }
            finally
            {
                if (cnn != null)
                {
                    if (cnn.State != ConnectionState.Closed)
                        cnn.Close();

                    cnn.Dispose();
                }

                cmd?.Dispose();
            }

            return dSet;
        }

        /// <summary>
        /// Calls a stored procedure by name; unlike the text overloads, the parameters are bound by
        /// name without appearing in sql.
        /// </summary>
        public DataSet FetchSP(string sql, List<Parameter> parameters)
        {
            DataSet dSet = new DataSet();

            // do nothing if no parameters passed
            if (string.IsNullOrEmpty(sql))
                return dSet;

            sql = sql.Trim(); //Trim off leading and trailing space

            //Create Required Objects 
            SqlCommand cmd = null;
            SqlConnection cnn = null;

            // use a try block that only deals with creating objects etc
            try
            {
                cnn = new SqlConnection();
                cnn.ConnectionString = SyradexConnString;
                cmd = new SqlCommand(sql, cnn);
                // With StoredProcedure, sql must be just the procedure name, with no EXEC and no
                // argument list.
                cmd.CommandType = CommandType.StoredProcedure;

                foreach (Parameter p in parameters)
                {
                    if (p.size == 0)
                    {
                        cmd.Parameters.Add(p.parameterName, p.type).Value = p.value;
                    }
                    else
                    {
                        cmd.Parameters.Add(p.parameterName, p.type, p.size).Value = p.value;
                    }
                }

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    if (da.SelectCommand != null)
                        da.SelectCommand.CommandTimeout = Timeout;

                    if (da.DeleteCommand != null)
                        da.DeleteCommand.CommandTimeout = Timeout;

                    if (da.InsertCommand != null)
                        da.InsertCommand.CommandTimeout = Timeout;

                    if (da.UpdateCommand != null)
                        da.UpdateCommand.CommandTimeout = Timeout;

                    da.Fill(dSet);
                }
            }
            catch (Exception e)
            {
                string strMessage = ToReadableString(cmd);  // output command string
                strMessage += Environment.NewLine + "Returned error: " + e.Message + Environment.NewLine;  // append error message
                _log.Error(strMessage, e);
                dSet.Dispose();
                throw;
            }
            finally
            {
                if (cnn != null)
                {
                    if (cnn.State != ConnectionState.Closed)
                        cnn.Close();

                    cnn.Dispose();
                }

                cmd?.Dispose();
            }

            return dSet;
        }

        /// <summary>
        /// Stored-procedure variant that takes ready-made SqlParameter objects, including any
        /// direction or precision the caller set.
        /// </summary>
        public DataSet FetchSP(string sql, List<SqlParameter> parameters)
        {
            DataSet dSet = new DataSet();

            // do nothing if no parameters passed
            if (string.IsNullOrEmpty(sql))
                return dSet;

            sql = sql.Trim(); //Trim off leading and trailing space

            //Create Required Objects 
            SqlCommand cmd = null;
            SqlConnection cnn = null;

            // use a try block that only deals with creating objects etc
            try
            {
                cnn = new SqlConnection();
                cnn.ConnectionString = SyradexConnString;
                cmd = new SqlCommand(sql, cnn);
                cmd.CommandType = CommandType.StoredProcedure;

                foreach (SqlParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    if (da.SelectCommand != null)
                        da.SelectCommand.CommandTimeout = Timeout;

                    if (da.DeleteCommand != null)
                        da.DeleteCommand.CommandTimeout = Timeout;

                    if (da.InsertCommand != null)
                        da.InsertCommand.CommandTimeout = Timeout;

                    if (da.UpdateCommand != null)
                        da.UpdateCommand.CommandTimeout = Timeout;

                    da.Fill(dSet);
                }
            }
            catch (Exception e)
            {
                string strMessage = ToReadableString(cmd);  // output command string
                strMessage += Environment.NewLine + "Returned error: " + e.Message + Environment.NewLine;  // append error message
                _log.Error(strMessage, e);
                dSet.Dispose();
                throw;
            }
            finally
            {
                if (cnn != null)
                {
                    if (cnn.State != ConnectionState.Closed)
                        cnn.Close();

                    cnn.Dispose();
                }

                cmd?.Dispose();
            }

            return dSet;
        }


        private static string ToReadableString(IDbCommand command)
        {
            StringBuilder builder = new StringBuilder();
            // Any exception while describing the command, including a null command, is logged and
            // swallowed, and whatever text was built so far is returned, so the caller's error
            // logging never fails here.
            try
            {
                if (command.CommandType == CommandType.StoredProcedure)
                {
                    builder.AppendLine("Stored procedure: " + command.CommandText);
                }
                else
                {
                    builder.AppendLine("Sql command: " + command.CommandText);
                }

                if(command.Parameters.Count > 0)
                {
                    builder.AppendLine("With the following parameters.");
                }

                foreach (IDataParameter p in command.Parameters)
                {
                    // A null Value prints NULL; DBNull.Value prints as an empty string because its
                    // ToString returns "".
                    builder.AppendFormat("     Parameter {0}: {1}", p.ParameterName, p.Value == null ? "NULL" : p.Value.ToString())
                    .AppendLine();
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the shared dictionary itself, so callers read and change it directly; this class
        /// only creates it.
        /// </summary>
        public static ConcurrentDictionary<string, DateTime> TimeOffsetsLastRun
        {
            get { return timeOffsetsLastRun; }
        }

        /// <summary>
        /// Same sharing as TimeOffsetsLastRun; the dictionary is static and thread-safe for
        /// concurrent callers.
        /// </summary>
        public static ConcurrentDictionary<string, TimeSpan> TimeOffSets
        {
            get { return timeOffsets; }
        }

        /// <summary>
        /// Instance name to validated connection string, shared by all threads; LoadInstances
        /// replaces it as a whole.
        /// </summary>
        private static Dictionary<string, string> dConnectionStrings = new Dictionary<string, string>();
        /// <summary>
        /// Null until the first load; after a load it holds only instances whose connection passed
        /// validation.
        /// </summary>
        private static List<string> lstSQLServerInstances = null;
        private static ConcurrentDictionary<string, DateTime> timeOffsetsLastRun = new ConcurrentDictionary<string, DateTime>();
        private static ConcurrentDictionary<string, TimeSpan> timeOffsets = new ConcurrentDictionary<string, TimeSpan>();

        /// <summary>
        /// Reloads whenever the list is empty, so on a machine with no reachable database every
        /// read repeats the registry read and connection attempts.
        /// </summary>
        public static List<string> SQLServerInstances
        {
            get
            {
                if (lstSQLServerInstances == null || lstSQLServerInstances.Count < 1)
                {
                    LoadInstances();
                }

                return lstSQLServerInstances;
            }
        }

        /// <summary>
        /// Builds fresh collections locally and assigns both static fields only at the end, so a
        /// failed lookup never leaves half-filled shared state.
        /// </summary>
        private static void LoadInstances()
        {

            List<string> olstSQLServerInstances = new List<string>();
            
            Dictionary<string, string> odConnectionStrings = new Dictionary<string, string>();

            _log.Info("LoadInstances");
            // Must run first: Hosted, Server, Catalog and the credentials used below all come from
            // it.
            LoadRegistrySettings();

            if (Hosted)
            {
                _log.Info("Hosted, identifying SQL instances.");

                // Hosted mode treats each value name under this SQL Server key as an instance
                // name.
                string strKey = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL";
                Microsoft.Win32.RegistryKey HKLM_SQLInstances = null;

                try
                {
                    // The 32-bit registry view is tried first and the 64-bit view only if the key
                    // is missing there.
                    HKLM_SQLInstances = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(strKey);

                    if (HKLM_SQLInstances == null)
                    {
                        HKLM_SQLInstances = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(strKey);
                    }

                    // If neither view has the key, HKLM_SQLInstances is null and this throws the
                    // NullReferenceException handled below as no instances installed.
                    foreach (string strValueName in HKLM_SQLInstances.GetValueNames())
                    {
                        _log.Info(string.Format("Instance Found: {0}", strValueName));
                        string strConn = GetConnectionString(strValueName);
                        // Instances whose connection fails validation are dropped silently, apart
                        // from the log messages written during validation.
                        if (!string.IsNullOrEmpty(strConn))
                        {
                            odConnectionStrings.Add(strValueName, strConn);
                            olstSQLServerInstances.Add(strValueName);
                        }
                    }
                }
                catch (NullReferenceException)
                {
                    _log.Info("No SQL Server instances installed.");
                }
                finally
                {
                    if(HKLM_SQLInstances != null)
                        HKLM_SQLInstances.Dispose();

                }
            }
            else
            {
                // Non-hosted mode builds a single candidate for the default instance on Server.
                string strConn = GetConnectionString();

                if (!string.IsNullOrEmpty(strConn))
                {
                    // The entry is keyed by the Server registry value, so in non-hosted mode
                    // Instance equals the server name, not a SQL Server instance name.
                    odConnectionStrings.Add(Server, strConn);
                    olstSQLServerInstances.Add(Server);
                }
            }

            // The list is assigned before the map, so a concurrent reader could briefly see the
            // new list with the old map.
            lstSQLServerInstances = olstSQLServerInstances;
            dConnectionStrings = odConnectionStrings;
        }


        /// <summary>
        /// Returns true only if the connection opens and tblprofile yields a dbversion value; the
        /// password is replaced by ***** before the string is logged.
        /// </summary>
        private static bool ValidConnectionString(string strConn)
        {
            string strLogConn = (strConn != null && !String.IsNullOrEmpty(Password)) ? strConn.Replace(Password, "*****") : strConn;
            _log.Info(string.Format("ValidConnectionString, validating {0}.", strLogConn));
            SqlConnection objCxn;
            try
            {
                objCxn = new SqlConnection();
                objCxn.ConnectionString = strConn;
                // Only SqlException is caught here; a malformed connection string raises a
                // different exception, which propagates to the caller.
                objCxn.Open();
            }
            catch (SqlException ex)
            {
                if (!ConnectionErrorLogged)
                {
                    _log.Error(ex.Message, ex);
                    ConnectionErrorLogged = true;
                }
                return false;
            }
               

            _log.Info("Connected successfully.");

            try
            {
                // ExecuteScalar returns null when tblprofile has no rows, and ToString on it
                // throws, so an empty table also counts as invalid.
                string db = new SqlCommand("SELECT dbversion FROM tblprofile", objCxn).ExecuteScalar().ToString();
                _log.Info(string.Format("Database syradexData found with version {0}.", db));
            }
            catch (Exception ex)
            {
                _log.Error("The SYRADEX database is damaged.", ex);
                return false;
            }
            finally
            {
                // Closes the connection on both outcomes of the version check; a connection that
                // failed to open never reaches this point.
                objCxn.Close();
                _log.Info("Connection closed.");
            }




            return true;
        }

        /// <summary>
        /// Registry-derived settings shared process-wide; they stay null, or false for Hosted,
        /// until LoadRegistrySettings runs, and each later load overwrites them.
        /// </summary>
        private static string Provider = null;
        private static string Server = null;
        private static string Catalog = null;
        private static bool Hosted = false;
        private static string User = null;
        private static string Password = null;

        /// <summary>
        /// Reads connection settings from HKLM; any error is logged and swallowed, leaving earlier
        /// values in place.
        /// </summary>
        private static void LoadRegistrySettings()
        {
            _log.Info("LoadRegistrySettings");

            Microsoft.Win32.RegistryKey HKLM_SYRADEX = null;
            string strRegKey = "SOFTWARE\\QuavoTec";

            _log.Info(string.Format("Checking {0}.", strRegKey));

            HKLM_SYRADEX = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strRegKey);

           
            try
            {
                // The sentinel default tells an absent Provider value apart from an empty one; in
                // either the missing-key or missing-value case the 32-bit redirected path is tried
                // instead.
                if (HKLM_SYRADEX == null || (string)HKLM_SYRADEX.GetValue("Provider", "Does Not Exist") == "Does Not Exist")
                {
                    // The first handle is released before the variable is reused for the fallback
                    // key.
                    HKLM_SYRADEX?.Dispose();
                    strRegKey = "SOFTWARE\\Wow6432Node\\QuavoTec";
                    HKLM_SYRADEX = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strRegKey);

                    _log.Info(string.Format("SYRADEX keys not found, checking {0}.", strRegKey));
                }

                if (HKLM_SYRADEX != null)
                {
                        // Missing values become empty strings, and the casts throw, and are caught
                        // below, if a value is not a string.
                        Provider = ((string)HKLM_SYRADEX.GetValue("Provider") ?? "").Trim();
                        Server = ((string)HKLM_SYRADEX.GetValue("Server") ?? "").Trim();
                        Catalog = ((string)HKLM_SYRADEX.GetValue("InitCatalog") ?? "").Trim();

                        string strSYRADEXHosted = ((string)HKLM_SYRADEX.GetValue("SYRADEXHosted") ?? "").Trim();

                        _log.Info(string.Format("Provider: {0}", Provider));
                        _log.Info(string.Format("Server: {0}", Server));
                        _log.Info(string.Format("Catalog: {0}", Catalog));
                        _log.Info(string.Format("SYRADEXHosted: {0}", strSYRADEXHosted));


                        // Examples: "1" or "True" makes Hosted true, while "", "false" or "yes"
                        // makes it false.
                        if (String.IsNullOrEmpty(strSYRADEXHosted))
                        {
                            Hosted = false;
                        }
                        else
                        {
                            
                            bool boolHosted = false;
                            int intHosted = 0;
                            if (int.TryParse(strSYRADEXHosted, out intHosted))
                            {
                                // Only a positive integer sets Hosted; 0 or a negative number
                                // leaves it as it was, which is false unless an earlier load set
                                // it.
                                if(intHosted > 0)
                                    Hosted = true;
                            }
                            else if(bool.TryParse(strSYRADEXHosted, out boolHosted))
                            {
                                Hosted = boolHosted;
                            }
                            else
                            {
                                Hosted = false;
                            }
                        }

                        User = ((string)HKLM_SYRADEX.GetValue("User") ?? "").Trim();
                        Password = ((string)HKLM_SYRADEX.GetValue("PW") ?? "").Trim();
                    
                }
            }

            catch (Exception e)
            {
                _log.Error("Error loading registry settings.", e);

            }
            finally
            {

            // The key handle is released whether or not reading succeeded.
            if (HKLM_SYRADEX != null)
                    HKLM_SYRADEX.Dispose();

        }
        }
        /// <summary>
        /// Builds the connection string for the default instance on Server.
        /// </summary>
        private static string GetConnectionString()
        {
            return GetConnectionString(null);
        }
        /// <summary>
        /// Returns a validated connection string, or null if settings are missing or validation
        /// fails.
        /// </summary>
        private static string GetConnectionString(string strInstance)
        {
            string strConnStr = null;

            // Provider is only required to be present; it does not appear in the resulting string.
            if (!String.IsNullOrEmpty(Provider) && !String.IsNullOrEmpty(Server) && !String.IsNullOrEmpty(Catalog))
            {
                string strCxnParameter = null;
                // Null, empty or MSSQLSERVER targets the default instance; e.g. Server "DBHOST"
                // with instance "INST1" gives "DBHOST\INST1".
                if (String.IsNullOrEmpty(strInstance) || strInstance == "MSSQLSERVER")
                {
                    strCxnParameter = Server;
                }
                else
                {
                    strCxnParameter = Server + "\\" + strInstance;
                }


                string ConnStrFmt = "Data Source={0};Initial Catalog={1}{2}";
                // With no User, Windows authentication is used, e.g. "Data
                // Source=DBHOST\INST1;Initial Catalog=Main;Integrated Security=SSPI"; with a User
                // it appends User Id and Password instead.
                strConnStr = string.Format(ConnStrFmt, strCxnParameter, Catalog, (!String.IsNullOrEmpty(User)) ? ";User Id=" + User + ";Password=" + Password ?? "" : ";Integrated Security=SSPI");

                
            }
            // Every candidate is test-opened, so each call costs a database round trip.
            if (strConnStr == null || !ValidConnectionString(strConnStr))
            {
                strConnStr = null;
            }

            return strConnStr;

        }

    }
}

// Stand-in for SQL Server: hands procedure calls and SQL text to PostgreSQL through Npgsql.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace LordeVan.XStream.Stubs.SqlServer
{
    /// <summary>
    /// A PostgreSQL function as a stored procedure: its input arguments and what it returns.
    /// </summary>
    public class ProcInfo
    {
        public string Name;
        public List<string> ArgNames = new List<string>();
        public List<string> ArgTypes = new List<string>();
        public int Required;
        public bool ReturnsCursors;
        public bool ReturnsVoid;
    }

    /// <summary>
    /// One PostgreSQL connection behind one TDS session, opened as the login's user. Each request
    /// runs in a transaction of its own, so an error leaves the connection usable.
    /// </summary>
    public class PgBridge : IDisposable
    {
        private static readonly ConcurrentDictionary<string, ProcInfo> _procs = new ConcurrentDictionary<string, ProcInfo>();
        private readonly NpgsqlConnection _conn;
        private readonly string _database;

        /// <summary>Opens the database as <paramref name="user"/>; PostgreSQL checks the password.</summary>
        public PgBridge(string pgConn, string database, string user, string password)
        {
            _database = database;
            NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder(ConnectionString(pgConn, database)) { Username = user, Password = password };
            _conn = new NpgsqlConnection(b.ConnectionString);
            _conn.Open();
        }

        /// <summary>The Npgsql connection string for one database, with the session in the machine's time zone.</summary>
        public static string ConnectionString(string pgConn, string database)
        {
            NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder(pgConn) { Database = database };
            string zone = LocalZone();
            if (string.IsNullOrEmpty(b.Timezone) && zone != null)
            {
                b.Timezone = zone;
            }
            return b.ConnectionString;
        }

        private static string LocalZone()
        {
            string tz = Environment.GetEnvironmentVariable("TZ");
            if (!string.IsNullOrEmpty(tz))
            {
                return tz.TrimStart(':');
            }
            try
            {
                string link = System.IO.File.Exists("/etc/timezone") ? System.IO.File.ReadAllText("/etc/timezone").Trim() : null;
                return string.IsNullOrEmpty(link) ? null : link;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Forgets the cached procedure signatures of a database (after it was recreated).</summary>
        public static void ForgetProcedures(string database)
        {
            foreach (string key in _procs.Keys.Where(k => k.StartsWith(database + "|", StringComparison.Ordinal)))
            {
                _procs.TryRemove(key, out _);
            }
        }

        /// <summary>The message to send in the ERROR token.</summary>
        public static string Message(Exception ex)
        {
            if (ex is PostgresException pg)
            {
                return pg.MessageText + (string.IsNullOrEmpty(pg.Detail) ? "" : " (" + pg.Detail + ")");
            }
            return ex.Message;
        }

        /// <summary>
        /// Calls the function named like the procedure, the arguments by name and cast to the
        /// declared types; arguments the caller leaves out take the function's defaults.
        /// </summary>
        public List<ResultSet> CallProcedure(string procName, List<TdsParam> ps)
        {
            return InTransaction(() => Call(procName, ps));
        }

        /// <summary>
        /// Runs a SQL batch or the statement of sp_executesql: a procedure call in T-SQL form
        /// becomes a function call, anything else is translated and passed through.
        /// </summary>
        public List<ResultSet> ExecuteText(string sql, List<TdsParam> ps)
        {
            return InTransaction(() =>
            {
                string proc;
                List<SqlTranslator.CallArg> callArgs;
                if (SqlTranslator.TryParseCall(sql, out proc, out callArgs))
                {
                    ProcInfo info = Procedure(proc);
                    List<TdsParam> args = new List<TdsParam>();
                    for (int i = 0; i < callArgs.Count; i++)
                    {
                        SqlTranslator.CallArg a = callArgs[i];
                        TdsParam p = a.ParamRef == null ? Literal(a.Literal)
                            : ps.FirstOrDefault(x => x.Name.Equals(a.ParamRef, StringComparison.OrdinalIgnoreCase))
                                ?? throw new InvalidOperationException("Must declare the scalar variable \"@" + a.ParamRef + "\".");
                        string name = a.Name ?? (i < info.ArgNames.Count ? info.ArgNames[i]
                            : throw new InvalidOperationException("Procedure or function " + proc + " has too many arguments specified."));
                        args.Add(new TdsParam { Name = name, Value = p.Value, PgType = p.PgType });
                    }
                    return Call(proc, args);
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand(SqlTranslator.Translate(sql), _conn))
                {
                    foreach (TdsParam p in ps)
                    {
                        cmd.Parameters.Add(Parameter(p.Name.ToLowerInvariant(), p));
                    }
                    return Read(cmd);
                }
            });
        }

        /// <summary>Runs the work once more on a fresh connection when PostgreSQL dropped the old one.</summary>
        private List<ResultSet> InTransaction(Func<List<ResultSet>> work)
        {
            try
            {
                return InTransactionOnce(work);
            }
            catch (Exception) when (_conn.State != System.Data.ConnectionState.Open)
            {
                return InTransactionOnce(work);
            }
        }

        private List<ResultSet> InTransactionOnce(Func<List<ResultSet>> work)
        {
            if (_conn.State != System.Data.ConnectionState.Open)
            {
                _conn.Close();
                _conn.Open();
            }
            // A request, including a whole batch, runs in one transaction that is rolled back on
            // any error, so statements before the failing one are undone as well. SQL Server by
            // default keeps the work of earlier statements after a statement error outside an
            // explicit transaction.
            NpgsqlTransaction own = _conn.BeginTransaction();
            try
            {
                List<ResultSet> result = work();
                own.Commit();
                return result;
            }
            catch (Exception)
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    own.Rollback();
                }
                throw;
            }
        }

        private List<ResultSet> Call(string procName, List<TdsParam> ps)
        {
            ProcInfo info = Procedure(procName);
            StringBuilder sql = new StringBuilder(info.ReturnsVoid ? "SELECT " : "SELECT * FROM ");
            sql.Append("public.\"").Append(info.Name).Append("\"(");
            using (NpgsqlCommand cmd = new NpgsqlCommand { Connection = _conn })
            {
                HashSet<int> given = new HashSet<int>();
                foreach (TdsParam p in ps)
                {
                    int i = info.ArgNames.FindIndex(n => n.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                    if (i < 0)
                    {
                        throw new InvalidOperationException(string.Format("@{0} is not a parameter for procedure {1}.", p.Name, procName));
                    }
                    if (!given.Add(i))
                    {
                        throw new InvalidOperationException(string.Format("Procedure or function {0} has too many arguments specified.", procName));
                    }
                    string placeholder = "@p" + cmd.Parameters.Count;
                    cmd.Parameters.Add(Parameter(placeholder.Substring(1), p));
                    sql.Append(given.Count > 1 ? ", " : "").Append('"').Append(info.ArgNames[i]).Append("\" => ")
                        .Append(placeholder).Append("::").Append(info.ArgTypes[i]);
                }
                for (int i = 0; i < info.Required; i++)
                {
                    if (!given.Contains(i))
                    {
                        throw new InvalidOperationException(string.Format("Procedure or function '{0}' expects parameter '@{1}', which was not supplied.", procName, info.ArgNames[i]));
                    }
                }
                cmd.CommandText = sql.Append(')').ToString();
                if (info.ReturnsVoid)
                {
                    cmd.ExecuteNonQuery();
                    return new List<ResultSet>();
                }
                if (!info.ReturnsCursors)
                {
                    return Read(cmd);
                }
                List<string> cursors = new List<string>();
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            cursors.Add(reader.GetString(0));
                        }
                    }
                }
                List<ResultSet> sets = new List<ResultSet>();
                foreach (string cursor in cursors)
                {
                    using (NpgsqlCommand fetch = new NpgsqlCommand("FETCH ALL FROM \"" + cursor.Replace("\"", "\"\"") + "\"", _conn))
                    {
                        sets.AddRange(Read(fetch));
                    }
                }
                return sets;
            }
        }

        private static NpgsqlParameter Parameter(string name, TdsParam p)
        {
            return new NpgsqlParameter(name, p.PgType) { Value = p.Value ?? DBNull.Value };
        }

        /// <summary>A literal argument of a T-SQL procedure call as a parameter.</summary>
        private static TdsParam Literal(object value)
        {
            NpgsqlDbType type = value is long ? NpgsqlDbType.Bigint : value is decimal ? NpgsqlDbType.Numeric : NpgsqlDbType.Text;
            return new TdsParam { Value = value, PgType = type };
        }

        /// <summary>The function behind a procedure name, read from pg_proc once per database.</summary>
        private ProcInfo Procedure(string procName)
        {
            string name = SqlTranslator.NormalizeName(procName);
            // A signature stays cached per database and name until ForgetProcedures runs, so a
            // function changed later is still called with its old arguments and types. SQL Server
            // uses the current definition after ALTER PROCEDURE.
            return _procs.GetOrAdd(_database + "|" + name, key =>
            {
                const string query =
                    "SELECT p.pronargs, p.pronargdefaults, p.proretset, p.prorettype::regtype::text, " +
                    "  coalesce(p.proargnames, '{}'), coalesce(p.proargmodes::text[], '{}'), " +
                    "  array(SELECT format_type(t, NULL) FROM unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY u(t, n) ORDER BY n) " +
                    "FROM pg_proc p JOIN pg_namespace s ON s.oid = p.pronamespace " +
                    "WHERE s.nspname = 'public' AND p.proname = @name ORDER BY p.pronargs DESC LIMIT 1";
                using (NpgsqlCommand cmd = new NpgsqlCommand(query, _conn))
                {
                    cmd.Parameters.AddWithValue("name", name);
                    using (NpgsqlDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read())
                        {
                            throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", procName));
                        }
                        ProcInfo info = new ProcInfo { Name = name };
                        string returns = r.GetString(3);
                        info.ReturnsCursors = returns == "refcursor";
                        info.ReturnsVoid = returns == "void";
                        string[] names = r.GetFieldValue<string[]>(4);
                        string[] modes = r.GetFieldValue<string[]>(5);
                        string[] types = r.GetFieldValue<string[]>(6);
                        for (int i = 0; i < types.Length; i++)
                        {
                            string mode = modes.Length > i ? modes[i] : "i";
                            if (mode == "i" || mode == "b" || mode == "v")
                            {
                                info.ArgNames.Add(names.Length > i ? names[i] : "$" + (i + 1));
                                info.ArgTypes.Add(types[i]);
                            }
                        }
                        info.Required = r.GetInt16(0) - r.GetInt16(1);
                        return info;
                    }
                }
            });
        }

        /// <summary>Reads every result set of a command; sets without columns (or of type void) are skipped.</summary>
        private static List<ResultSet> Read(NpgsqlCommand cmd)
        {
            List<ResultSet> sets = new List<ResultSet>();
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0 || (reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void"))
                    {
                        continue;
                    }
                    ResultSet set = new ResultSet();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        set.Names.Add(reader.GetName(i));
                        set.Kinds.Add(Kind(reader.GetPostgresType(i).InternalName));
                        set.Scales.Add(0);
                        set.Long.Add(false);
                    }
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = Value(reader, i, set, i);
                        }
                        set.Rows.Add(row);
                    }
                    sets.Add(set);
                }
                while (reader.NextResult());
            }
            return sets;
        }

        /// <summary>PostgreSQL type (internal name) to the TDS column type sent back.</summary>
        private static ColumnKind Kind(string pgType)
        {
            switch (pgType)
            {
                case "int2": return ColumnKind.Int16;
                case "int4": return ColumnKind.Int32;
                case "int8": return ColumnKind.Int64;
                case "bool": return ColumnKind.Boolean;
                case "numeric":
                case "money": return ColumnKind.Decimal;
                case "float8": return ColumnKind.Double;
                case "float4": return ColumnKind.Single;
                case "timestamp":
                case "timestamptz":
                case "date": return ColumnKind.DateTime;
                case "bytea": return ColumnKind.Binary;
                // Types not listed here go back as strings, uuid and time among them. SQL Server
                // sends each column in its own declared type.
                default: return ColumnKind.String;
            }
        }

        private static object Value(NpgsqlDataReader reader, int i, ResultSet set, int col)
        {
            if (reader.IsDBNull(i))
            {
                return DBNull.Value;
            }
            switch (set.Kinds[col])
            {
                case ColumnKind.String:
                    object v = reader.GetValue(i);
                    string s = v is string str ? str : v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture)
                        : Convert.ToString(v, CultureInfo.InvariantCulture);
                    // A column is marked long only when a value read is longer than 4000
                    // characters (8000 bytes for binary). SQL Server takes this from the column's
                    // declared type.
                    set.Long[col] |= s.Length > 4000;
                    return s;
                case ColumnKind.Binary:
                    byte[] b = (byte[])reader.GetValue(i);
                    set.Long[col] |= b.Length > 8000;
                    return b;
                case ColumnKind.Decimal:
                    decimal d = reader.GetDecimal(i);
                    // The scale is the largest scale among the values read, and it stays 0 when
                    // there are no rows. SQL Server reports the column's declared scale.
                    set.Scales[col] = Math.Max(set.Scales[col], (byte)((decimal.GetBits(d)[3] >> 16) & 0xFF));
                    return d;
                case ColumnKind.DateTime:
                    return reader.GetDateTime(i);
                default:
                    return reader.GetValue(i);
            }
        }

        public void Dispose()
        {
            _conn.Dispose();
        }
    }
}

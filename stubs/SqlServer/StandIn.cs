// Stand-in for SQL Server: the public API that starts the stand-in in-process (tests) or from Program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Npgsql;

namespace LordeVan.XStream.Stubs.SqlServer
{
    /// <summary>
    /// Starts the SQL Server stand-in: databases, TDS listeners and the SQL Browser.
    /// </summary>
    public static class StandIn
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(StandIn));

        /// <summary>The sql/ folder next to this assembly (the build copies it there), also when it runs shadow-copied.</summary>
        public static string SqlDirectory
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath), "sql"); }
        }

        /// <summary>
        /// Drops and recreates the PostgreSQL database <paramref name="db"/> and applies the
        /// sql/*.sql files in file-name order. <paramref name="pgConn"/> names no database.
        /// </summary>
        public static void CreateDatabase(string pgConn, string db, string sqlDirectory = null)
        {
            string quoted = "\"" + db.Replace("\"", "\"\"") + "\"";
            using (NpgsqlConnection admin = new NpgsqlConnection(PgBridge.ConnectionString(pgConn, "postgres")))
            {
                admin.Open();
                using (NpgsqlCommand drop = new NpgsqlCommand("DROP DATABASE IF EXISTS " + quoted + " WITH (FORCE)", admin))
                {
                    drop.ExecuteNonQuery();
                }
                using (NpgsqlCommand create = new NpgsqlCommand("CREATE DATABASE " + quoted, admin))
                {
                    create.ExecuteNonQuery();
                }
            }
            NpgsqlConnection.ClearAllPools();
            PgBridge.ForgetProcedures(db);
            using (NpgsqlConnection conn = new NpgsqlConnection(PgBridge.ConnectionString(pgConn, db)))
            {
                conn.Open();
                foreach (string file in Directory.GetFiles(sqlDirectory ?? SqlDirectory, "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                {
                    _log.InfoFormat("database {0}: applying {1}", db, Path.GetFileName(file));
                    using (NpgsqlCommand cmd = new NpgsqlCommand(File.ReadAllText(file), conn))
                    {
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (PostgresException ex)
                        {
                            throw new InvalidOperationException(string.Format("{0}: {1} (at character {2})", Path.GetFileName(file), ex.MessageText, ex.Position), ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serves database <paramref name="db"/> over TDS on 127.0.0.1:<paramref name="port"/>
        /// (0 = a free port, returned in <paramref name="actualPort"/>). Dispose to stop.
        /// </summary>
        public static IDisposable Listen(int port, string pgConn, string db, out int actualPort)
        {
            TdsListener listener = new TdsListener(port, pgConn, db);
            actualPort = listener.Port;
            return listener;
        }

        /// <summary>
        /// Answers SQL Browser requests on UDP 127.0.0.1:1434 for the named instances
        /// (instance name → TCP port), so that "Data Source=127.0.0.1\NAME" finds them.
        /// </summary>
        public static IDisposable Browser(IDictionary<string, int> instances)
        {
            return new SqlBrowser(instances);
        }
    }
}

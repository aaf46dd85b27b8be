/*
 * Creates a PostgreSQL database for this test process and starts a listener that serves it on a
 * free local port. It then registers that address with CxtbllAccess, and every class in the
 * Database collection shares this one object. Execute and Query bypass the listener and talk
 * PostgreSQL directly, binding their arguments as @p0, @p1 and so on. Dispose stops the listener,
 * clears pooled connections and drops the database.
 */
using System;
using System.Data;
using System.Diagnostics;
using LordeVan.XStream.Library;
using Npgsql;
using LordeVan.XStream.Stubs.SqlServer;
using Xunit;

namespace XStream.Tests
{
    /// <summary>
    /// A fresh PostgreSQL database behind the SQL Server stand-in, listening on a free port and
    /// registered with CxtbllAccess as the instance "TEST".
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public const string PgConnection = "Host=127.0.0.1;Port=5432;Username=xstream;Password=xstream";

        /// <summary>
        /// The process id keeps test processes that run at the same time on one server from sharing
        /// a database.
        /// </summary>
        private readonly string database = "xstream_test_" + Process.GetCurrentProcess().Id;
        private readonly IDisposable listener;

        public DatabaseFixture()
        {
            StandIn.CreateDatabase(PgConnection, database);
            // Port 0 asks for any free port, and the port chosen comes back through the out
            // parameter.
            listener = StandIn.Listen(0, PgConnection, database, out int port);
            ConnectionString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=xstream;User Id=xstream;Password=xstream", port);
            // Called only for its side effect; the object itself is discarded.
            new CxtbllAccess(ConnectionString, Instance);
        }

        public string Instance
        {
            get { return "TEST"; }
        }

        public string ConnectionString { get; }

        /// <summary>
        /// Sets CxtbllAccess.Instance on the calling thread.
        /// </summary>
        public void Use()
        {
            CxtbllAccess.Instance = Instance;
        }

        public int Execute(string postgresSql, params object[] args)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, postgresSql, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        public DataTable Query(string postgresSql, params object[] args)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, postgresSql, args))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        public void Dispose()
        {
            listener.Dispose();
            // Pooled connections would keep the database open and make DROP DATABASE fail, so the
            // pools are cleared first.
            NpgsqlConnection.ClearAllPools();
            // Connects to the postgres database, because a database cannot be dropped over a
            // connection to itself.
            using (NpgsqlConnection connection = new NpgsqlConnection(PgConnection + ";Database=postgres"))
            using (NpgsqlCommand command = new NpgsqlCommand("DROP DATABASE IF EXISTS " + database, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private NpgsqlConnection Open()
        {
            NpgsqlConnection connection = new NpgsqlConnection(PgConnection + ";Database=" + database);
            connection.Open();
            return connection;
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] args)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments are named p0, p1 and so on, in order, so the SQL refers to them as
                // @p0, @p1; null becomes DBNull.Value, the form ADO.NET uses for SQL NULL.
                command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }
    }

    /// <summary>
    /// xUnit creates one DatabaseFixture for all classes marked with the Database collection and
    /// disposes of it after the last of their tests.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}

// Stand-in for SQL Server: the command line that starts the TDS listeners and the SQL Browser.
using System;
using System.Collections.Generic;
using System.Threading;
using log4net.Appender;
using log4net.Layout;

namespace LordeVan.XStream.Stubs.SqlServer
{
    /// <summary>
    /// mono SqlServerStandIn.exe --pg "Host=127.0.0.1;Username=xstream;Password=xstream"
    ///     --listen 1433=xstream [--listen 14331=xstream_a --instance INSTA=14331 ...] [--init]
    /// </summary>
    public static class Program
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Program));

        public static int Main(string[] args)
        {
            PatternLayout layout = new PatternLayout("%date{HH:mm:ss.fff} %message%newline");
            layout.ActivateOptions();
            ConsoleAppender console = new ConsoleAppender { Layout = layout };
            console.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(console);

            string pg = null;
            bool init = false;
            List<KeyValuePair<int, string>> listens = new List<KeyValuePair<int, string>>();
            Dictionary<string, int> instances = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--pg":
                            pg = args[++i];
                            break;
                        case "--init":
                            init = true;
                            break;
                        case "--listen":
                        case "--instance":
                            string[] pair = args[++i].Split(new[] { '=' }, 2);
                            if (args[i - 1] == "--listen")
                            {
                                listens.Add(new KeyValuePair<int, string>(int.Parse(pair[0]), pair[1]));
                            }
                            else
                            {
                                instances[pair[0]] = int.Parse(pair[1]);
                            }
                            break;
                        default:
                            throw new ArgumentException("unknown argument " + args[i]);
                    }
                }
                if (pg == null || listens.Count == 0)
                {
                    throw new ArgumentException("--pg and at least one --listen are required");
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: SqlServerStandIn.exe --pg \"<Npgsql connection string without Database>\" --listen PORT=DB [--listen PORT=DB ...] [--instance NAME=PORT ...] [--init]");
                return 2;
            }

            // SQL Server keeps its databases across restarts; here --init drops and recreates each
            // distinct database named by --listen from the sql files before any listener starts,
            // and without it the PostgreSQL databases are served as they are.
            if (init)
            {
                HashSet<string> done = new HashSet<string>();
                foreach (KeyValuePair<int, string> l in listens)
                {
                    if (done.Add(l.Value))
                    {
                        StandIn.CreateDatabase(pg, l.Value);
                    }
                }
            }
            foreach (KeyValuePair<int, string> l in listens)
            {
                int port;
                StandIn.Listen(l.Key, pg, l.Value, out port);
            }
            if (instances.Count > 0)
            {
                StandIn.Browser(instances);
            }
            _log.Info("SQL Server stand-in ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

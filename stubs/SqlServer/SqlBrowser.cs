// Stand-in for SQL Server: the SQL Server Browser (SSRP on UDP 1434) that resolves named instances to ports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LordeVan.XStream.Stubs.SqlServer
{
    /// <summary>
    /// Answers CLNT_UCAST_INST (0x04 + instance name) with the instance's TCP port, on 127.0.0.1.
    /// </summary>
    public class SqlBrowser : IDisposable
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SqlBrowser));
        private readonly UdpClient _udp;
        private readonly Dictionary<string, int> _instances;

        public SqlBrowser(IDictionary<string, int> instances, int port = 1434)
        {
            _instances = new Dictionary<string, int>(instances, StringComparer.OrdinalIgnoreCase);
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Thread t = new Thread(Loop) { IsBackground = true, Name = "sql-browser" };
            t.Start();
            _log.InfoFormat("SQL Browser on 127.0.0.1:{0}: {1}", port, string.Join(", ", _instances.Select(i => i.Key + "=" + i.Value)));
        }

        private void Loop()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    request = _udp.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }
                if (request.Length == 0)
                {
                    continue;
                }
                IEnumerable<KeyValuePair<string, int>> answer;
                // Only CLNT_UCAST_INST is answered; the broadcast (0x02, 0x03) and DAC (0x0F)
                // requests that SQL Server Browser answers get no reply here.
                if (request[0] == 0x04)
                {
                    string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                    answer = _instances.Where(i => i.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                    _log.InfoFormat("BROWSER instance {0} -> {1}", name, answer.Any() ? answer.First().Value.ToString() : "unknown");
                }
                else
                {
                    continue;
                }
                StringBuilder text = new StringBuilder();
                foreach (KeyValuePair<string, int> i in answer)
                {
                    text.AppendFormat("ServerName;{0};InstanceName;{1};IsClustered;No;Version;12.0.2000.8;tcp;{2};;", Environment.MachineName, i.Key, i.Value);
                }
                if (text.Length == 0)
                {
                    continue;
                }
                byte[] body = Encoding.ASCII.GetBytes(text.ToString());
                byte[] reply = new byte[body.Length + 3];
                reply[0] = 0x05;
                reply[1] = (byte)body.Length;
                reply[2] = (byte)(body.Length >> 8);
                Buffer.BlockCopy(body, 0, reply, 3, body.Length);
                _udp.Send(reply, reply.Length, from);
            }
        }

        public void Dispose()
        {
            _udp.Close();
        }
    }
}

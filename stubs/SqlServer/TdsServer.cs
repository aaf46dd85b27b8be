// Stand-in for SQL Server: the TDS listener and one session per client connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LordeVan.XStream.Stubs.SqlServer
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each TDS connection from one PostgreSQL database.
    /// </summary>
    public class TdsListener : IDisposable
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(TdsListener));
        private readonly TcpListener _listener;
        private readonly string _pgConn;
        private readonly string _database;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _stopped;

        /// <summary>Starts listening; port 0 picks a free port (see <see cref="Port"/>).</summary>
        public TdsListener(int port, string pgConn, string database)
        {
            _pgConn = pgConn;
            _database = database;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Thread t = new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept-" + Port };
            t.Start();
            _log.InfoFormat("listening on 127.0.0.1:{0} for database {1}", Port, database);
        }

        public int Port { get; }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                Thread t = new Thread(() =>
                {
                    try
                    {
                        new TdsSession(client, _pgConn, _database, Port).Run();
                    }
                    finally
                    {
                        lock (_clients)
                        {
                            _clients.Remove(client);
                        }
                    }
                }) { IsBackground = true, Name = "tds-" + Port };
                t.Start();
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient c in _clients)
                {
                    c.Close();
                }
            }
        }
    }

    /// <summary>
    /// One client connection: PRELOGIN, LOGIN7, then SQL_BATCH, RPC and ATTENTION messages until
    /// the client closes.
    /// </summary>
    public class TdsSession
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(TdsSession));
        private const byte Reply = 0x04;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _pgConn;
        private readonly string _database;
        private readonly int _port;
        private int _packetSize = 4096;
        private PgBridge _bridge;

        public TdsSession(TcpClient client, string pgConn, string database, int port)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _pgConn = pgConn;
            _database = database;
            _port = port;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] msg;
                while (ReadMessage(out type, out msg))
                {
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(msg); break;
                        case 0x01: Batch(msg); break;
                        case 0x03: Rpc(msg); break;
                        case 0x06: Attention(); break;
                        default:
                            // Message types SQL Server accepts but this stub does not, such as
                            // bulk load (0x07) and the transaction manager request (0x0E) that
                            // SqlClient sends for BeginTransaction, end the session through the
                            // catch below.
                            throw new InvalidDataException(string.Format("unexpected TDS message type 0x{0:X2}", type));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                // the client went away
            }
            catch (Exception ex)
            {
                _log.Error("session ended: " + ex.Message, ex);
            }
            finally
            {
                _bridge?.Dispose();
                _client.Close();
            }
        }

        /// <summary>Reads packets up to the one marked end-of-message; false when the client closed.</summary>
        private bool ReadMessage(out byte type, out byte[] msg)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(header, 8))
                {
                    msg = null;
                    return false;
                }
                type = header[0];
                int len = (header[2] << 8) | header[3];
                byte[] body = new byte[len - 8];
                if (!ReadExactly(body, body.Length))
                {
                    msg = null;
                    return false;
                }
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    msg = ms.ToArray();
                    return true;
                }
            }
        }

        private bool ReadExactly(byte[] buf, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buf, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>Sends a reply message split into packets no larger than the negotiated size.</summary>
        private void Send(byte[] payload)
        {
            int max = _packetSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(max, payload.Length - offset);
                bool last = offset + n >= payload.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                _stream.Write(packet, 0, packet.Length);
                offset += n;
            }
            while (offset < payload.Length);
        }

        /// <summary>
        /// Unlike SQL Server, which offers encryption and at least encrypts the login, the reply
        /// says NOT_SUP whatever the client asked, so a client that requires encryption cannot
        /// connect.
        /// </summary>
        private void PreLogin()
        {
            // VERSION 12.0.2000, ENCRYPTION NOT_SUP, INSTOPT ok, THREADID empty, MARS off
            byte[][] options = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] o in options)
            {
                ms.Write(o, 0, o.Length);
            }
            Send(ms.ToArray());
        }

        private void Login(byte[] msg)
        {
            int requested = BitConverter.ToInt32(msg, 8);
            string user = Field(msg, 40);
            string catalog = Field(msg, 68);
            // LOGIN7 scrambles each password byte: nibbles swapped, then XOR 0xA5.
            byte[] password = msg.Skip(BitConverter.ToUInt16(msg, 44)).Take(BitConverter.ToUInt16(msg, 46) * 2)
                .Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray();
            TdsWriter w = new TdsWriter();
            try
            {
                _bridge = new PgBridge(_pgConn, _database, user, Encoding.Unicode.GetString(password));
                _log.InfoFormat("[{0}:{1}] LOGIN user={2} catalog={3}", _database, _port, user, catalog);
                // The catalog from LOGIN7 is only echoed back as the current database; every
                // request still runs against _database, whereas SQL Server switches to the
                // requested database or fails the login.
                w.EnvChange(1, string.IsNullOrEmpty(catalog) ? _database : catalog, "master");
                w.EnvChange(7, TdsWriter.Collation, new byte[0]);
                w.EnvChange(4, requested.ToString(), "4096");
                w.LoginAck("Microsoft SQL Server");
                w.Done(0xFD, 0, 0);
                Send(w.ToArray());
                _packetSize = Math.Max(512, Math.Min(32767, requested));
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("[{0}:{1}] LOGIN failed: {2}", _database, _port, ex.Message));
                w = new TdsWriter();
                w.Error(18456, "Login failed: " + ex.Message, "", 14);
                w.Done(0xFD, TdsWriter.DoneError, 0);
                Send(w.ToArray());
            }
        }

        private static string Field(byte[] msg, int at)
        {
            int offset = BitConverter.ToUInt16(msg, at);
            int chars = BitConverter.ToUInt16(msg, at + 2);
            return Encoding.Unicode.GetString(msg, offset, chars * 2);
        }

        private void Batch(byte[] msg)
        {
            TdsReader r = new TdsReader(msg);
            r.SkipAllHeaders();
            string text = Encoding.Unicode.GetString(msg, r.Pos, msg.Length - r.Pos);
            Execute("BATCH " + OneLine(text), false, () => _bridge.ExecuteText(text, new List<TdsParam>()));
        }

        private void Rpc(byte[] msg)
        {
            TdsReader r = new TdsReader(msg);
            r.SkipAllHeaders();
            ushort nameLen = r.U16();
            string name = nameLen == 0xFFFF ? ProcIdName(r.U16()) : r.Ucs2(nameLen);
            r.U16(); // option flags
            List<TdsParam> ps = new List<TdsParam>();
            while (!r.AtEnd && msg[r.Pos] != 0x80 && msg[r.Pos] != 0xFF)
            {
                ps.Add(r.ReadParam());
            }
            string args = string.Join(", ", ps.Select(p => "@" + p.Name + "=" + Show(p.Value)));
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && ps.Count >= 1)
            {
                string sql = (string)ps[0].Value;
                List<TdsParam> named = ps.Skip(2).ToList();
                Execute("EXECSQL " + OneLine(sql) + " " + string.Join(", ", named.Select(p => "@" + p.Name + "=" + Show(p.Value))),
                    true, () => _bridge.ExecuteText(sql, named));
            }
            else
            {
                Execute("RPC " + name + "(" + args + ")", true, () => _bridge.CallProcedure(name, ps));
            }
        }

        private static string ProcIdName(ushort id)
        {
            if (id == 10)
            {
                return "sp_executesql";
            }
            // Any other procedure id, such as sp_prepare (11) or sp_execute (12), which SQL Server
            // accepts, throws before Execute, so its catch does not apply and Run ends the
            // session.
            throw new NotSupportedException("RPC procedure id " + id + " is not supported by the stand-in.");
        }

        /// <summary>
        /// Runs one request and sends its result sets, or an ERROR token when PostgreSQL or the
        /// translation fails; the connection stays usable either way.
        /// </summary>
        private void Execute(string what, bool isRpc, Func<List<ResultSet>> run)
        {
            TdsWriter w = new TdsWriter();
            byte done = isRpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                List<ResultSet> sets = run();
                for (int i = 0; i < sets.Count; i++)
                {
                    w.Result(sets[i]);
                    bool more = isRpc || i < sets.Count - 1;
                    w.Done(done, (ushort)(TdsWriter.DoneCount | (more ? TdsWriter.DoneMore : 0)), sets[i].Rows.Count);
                }
                if (isRpc)
                {
                    // The return status is always 0 and no RETURNVALUE tokens are written, whereas
                    // SQL Server sends the procedure's RETURN value and its OUTPUT parameter
                    // values.
                    w.ReturnStatus(0);
                    w.Done(0xFE, 0, 0);
                }
                else if (sets.Count == 0)
                {
                    w.Done(0xFD, 0, 0);
                }
                _log.InfoFormat("[{0}:{1}] {2} -> {3} set(s), {4} row(s)", _database, _port, what, sets.Count, sets.Sum(s => s.Rows.Count));
            }
            catch (Exception ex)
            {
                string message = PgBridge.Message(ex);
                _log.InfoFormat("[{0}:{1}] {2} -> ERROR {3}", _database, _port, what, message);
                w = new TdsWriter();
                // Every failure carries error number 50000, so a client sees none of the numbers
                // SQL Server gives for particular errors, such as 2627 for a duplicate key.
                w.Error(50000, message, "");
                w.Done(isRpc ? (byte)0xFE : (byte)0xFD, TdsWriter.DoneError, 0);
            }
            Send(w.ToArray());
        }

        /// <summary>The request has already been answered in full, so only the acknowledgement is left.</summary>
        private void Attention()
        {
            TdsWriter w = new TdsWriter();
            w.Done(0xFD, TdsWriter.DoneAttn, 0);
            Send(w.ToArray());
            _log.InfoFormat("[{0}:{1}] ATTENTION", _database, _port);
        }

        private static string OneLine(string s)
        {
            s = string.Join(" ", s.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
            return s.Length > 300 ? s.Substring(0, 300) + "..." : s;
        }

        private static string Show(object v)
        {
            if (v == null || v is DBNull)
            {
                return "NULL";
            }
            if (v is byte[] b)
            {
                return "<" + b.Length + " bytes>";
            }
            if (v is string s)
            {
                return "'" + (s.Length > 60 ? s.Substring(0, 60) + "..." : s) + "'";
            }
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

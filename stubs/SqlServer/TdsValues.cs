// Stand-in for SQL Server: reads TDS parameter values and writes TDS tokens and result sets.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using NpgsqlTypes;

namespace LordeVan.XStream.Stubs.SqlServer
{
    /// <summary>
    /// The column types the stand-in sends back; each gives the .NET type named in its comment.
    /// </summary>
    public enum ColumnKind
    {
        Int16,      // INTN(2)      -> Int16
        Int32,      // INTN(4)      -> Int32
        Int64,      // INTN(8)      -> Int64
        Boolean,    // BITN         -> Boolean
        Decimal,    // NUMERICN(38) -> Decimal
        Double,     // FLTN(8)      -> Double
        Single,     // FLTN(4)      -> Single
        String,     // NVARCHAR(4000), or NVARCHAR(MAX) as PLP when a value is longer
        DateTime,   // DATETIMN(8)  -> DateTime
        Binary      // VARBINARY(8000), or VARBINARY(MAX) as PLP when a value is longer
    }

    /// <summary>
    /// One result set, fully buffered: its columns and rows (DBNull.Value for NULL).
    /// </summary>
    public class ResultSet
    {
        public List<string> Names = new List<string>();
        public List<ColumnKind> Kinds = new List<ColumnKind>();
        public List<byte> Scales = new List<byte>();
        public List<bool> Long = new List<bool>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>
    /// A parameter as it arrived in an RPC: name (without @), value, and the PostgreSQL type it maps to.
    /// </summary>
    public class TdsParam
    {
        public string Name;
        public object Value;
        public NpgsqlDbType PgType;
    }

    /// <summary>
    /// Reads the little-endian fields, TYPE_INFO and values of a TDS request message.
    /// </summary>
    public class TdsReader
    {
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
        private readonly byte[] _buf;
        public int Pos;

        public TdsReader(byte[] buf, int pos = 0)
        {
            _buf = buf;
            Pos = pos;
        }

        public bool AtEnd => Pos >= _buf.Length;
        public byte U8() => _buf[Pos++];
        public ushort U16() { ushort v = BitConverter.ToUInt16(_buf, Pos); Pos += 2; return v; }
        public int I32() { int v = BitConverter.ToInt32(_buf, Pos); Pos += 4; return v; }
        public uint U32() => (uint)I32();
        public ulong U64() { ulong v = BitConverter.ToUInt64(_buf, Pos); Pos += 8; return v; }

        public byte[] Bytes(int n)
        {
            byte[] b = new byte[n];
            Buffer.BlockCopy(_buf, Pos, b, 0, n);
            Pos += n;
            return b;
        }

        public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        public string BVarChar() => Ucs2(U8());

        /// <summary>Skips the ALL_HEADERS block that starts SQL_BATCH and RPC requests.</summary>
        public void SkipAllHeaders()
        {
            int len = BitConverter.ToInt32(_buf, Pos);
            Pos += len;
        }

        /// <summary>Reads one RPC parameter: name, status, TYPE_INFO and value.</summary>
        public TdsParam ReadParam()
        {
            TdsParam p = new TdsParam();
            p.Name = BVarChar().TrimStart('@');
            U8(); // status flags (OUTPUT is answered as input)
            byte type = U8();
            p.Value = ReadTypedValue(type, out p.PgType);
            return p;
        }

        private object ReadTypedValue(byte type, out NpgsqlDbType pg)
        {
            switch (type)
            {
                case 0x30: pg = NpgsqlDbType.Smallint; return (short)U8();
                case 0x32: pg = NpgsqlDbType.Boolean; return U8() != 0;
                case 0x34: pg = NpgsqlDbType.Smallint; return (short)U16();
                case 0x38: pg = NpgsqlDbType.Integer; return I32();
                case 0x7F: pg = NpgsqlDbType.Bigint; return (long)U64();
                case 0x3B: pg = NpgsqlDbType.Real; return BitConverter.ToSingle(Bytes(4), 0);
                case 0x3E: pg = NpgsqlDbType.Double; return BitConverter.ToDouble(Bytes(8), 0);
                case 0x3D: pg = NpgsqlDbType.Timestamp; return FixedValue(type, 8);
                case 0x3A: pg = NpgsqlDbType.Timestamp; return FixedValue(type, 4);
                case 0x3C: pg = NpgsqlDbType.Numeric; return FixedValue(type, 8);
                case 0x7A: pg = NpgsqlDbType.Numeric; return FixedValue(type, 4);
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6E:
                case 0x6F:
                {
                    byte max = U8();
                    pg = type == 0x26 ? (max == 8 ? NpgsqlDbType.Bigint : max == 2 || max == 1 ? NpgsqlDbType.Smallint : NpgsqlDbType.Integer)
                        : type == 0x68 ? NpgsqlDbType.Boolean
                        : type == 0x6D ? (max == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double)
                        : type == 0x6E ? NpgsqlDbType.Numeric
                        : NpgsqlDbType.Timestamp;
                    byte len = U8();
                    return len == 0 ? DBNull.Value : FixedValue(type, len);
                }
                case 0x6A:
                case 0x6C:
                {
                    U8();
                    U8(); // precision
                    byte scale = U8();
                    pg = NpgsqlDbType.Numeric;
                    byte len = U8();
                    if (len == 0)
                    {
                        return DBNull.Value;
                    }
                    bool positive = U8() == 1;
                    int[] data = new int[4];
                    for (int i = 0; i < (len - 1) / 4; i++)
                    {
                        data[i] = I32();
                    }
                    return new SqlDecimal(38, scale, positive, data).Value;
                }
                case 0x28:
                {
                    pg = NpgsqlDbType.Date;
                    byte len = U8();
                    return len == 0 ? (object)DBNull.Value : new DateTime(1, 1, 1).AddDays(U24());
                }
                case 0x29:
                case 0x2A:
                case 0x2B:
                {
                    byte scale = U8();
                    pg = type == 0x29 ? NpgsqlDbType.Interval : NpgsqlDbType.Timestamp;
                    byte len = U8();
                    if (len == 0)
                    {
                        return DBNull.Value;
                    }
                    int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    byte[] t = Bytes(timeLen);
                    long units = 0;
                    for (int i = timeLen - 1; i >= 0; i--)
                    {
                        units = (units << 8) | t[i];
                    }
                    TimeSpan time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                    if (type == 0x29)
                    {
                        return time;
                    }
                    DateTime value = new DateTime(1, 1, 1).AddDays(U24()).Add(time);
                    if (type == 0x2B)
                    {
                        value = value.AddMinutes(BitConverter.ToInt16(Bytes(2), 0));
                    }
                    return value;
                }
                case 0xA5:
                case 0xAD:
                case 0xA7:
                case 0xAF:
                case 0xE7:
                case 0xEF:
                {
                    ushort max = U16();
                    bool binary = type == 0xA5 || type == 0xAD;
                    if (!binary)
                    {
                        // The collation bytes are skipped, so VARCHAR, CHAR and their MAX forms
                        // are always decoded as code page 1252 in Decode; SQL Server decodes them
                        // in the code page of the collation the client sent.
                        Pos += 5; // collation
                    }
                    pg = binary ? NpgsqlDbType.Bytea : NpgsqlDbType.Text;
                    byte[] raw = max == 0xFFFF ? ReadPlp() : ReadShortLen();
                    return raw == null ? DBNull.Value : Decode(raw, type);
                }
                case 0x22:
                case 0x23:
                case 0x63:
                {
                    U32(); // max length
                    if (type != 0x22)
                    {
                        Pos += 5;
                    }
                    pg = type == 0x22 ? NpgsqlDbType.Bytea : NpgsqlDbType.Text;
                    int len = I32();
                    return len == -1 ? DBNull.Value : Decode(Bytes(len), type);
                }
                default:
                    // Any type not listed above, such as UNIQUEIDENTIFIER, XML or SQL_VARIANT,
                    // throws here; SQL Server accepts those as RPC parameters.
                    throw new NotSupportedException(string.Format("TDS parameter type 0x{0:X2} is not supported by the stand-in.", type));
            }
        }

        private int U24()
        {
            byte[] b = Bytes(3);
            return b[0] | (b[1] << 8) | (b[2] << 16);
        }

        private byte[] ReadShortLen()
        {
            ushort len = U16();
            return len == 0xFFFF ? null : Bytes(len);
        }

        private byte[] ReadPlp()
        {
            ulong total = U64();
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();
            for (uint chunk = U32(); chunk != 0; chunk = U32())
            {
                ms.Write(_buf, Pos, (int)chunk);
                Pos += (int)chunk;
            }
            return ms.ToArray();
        }

        private static object Decode(byte[] raw, byte type)
        {
            switch (type)
            {
                case 0xE7:
                case 0xEF:
                case 0x63:
                    return Encoding.Unicode.GetString(raw);
                case 0xA7:
                case 0xAF:
                case 0x23:
                    return Ansi.GetString(raw);
                default:
                    return raw;
            }
        }

        private object FixedValue(byte type, int len)
        {
            switch (type)
            {
                case 0x26: return len == 1 ? (short)U8() : len == 2 ? (short)U16() : len == 4 ? (object)I32() : (long)U64();
                case 0x68: return U8() != 0;
                case 0x6D: return len == 4 ? (object)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                case 0x6E:
                case 0x3C:
                case 0x7A:
                    if (len == 4)
                    {
                        return I32() / 10000m;
                    }
                    long high = I32();
                    long low = U32();
                    return ((high << 32) | low) / 10000m;
                default: // DATETIME, DATETIM4
                    if (len == 4)
                    {
                        int days4 = U16();
                        return Epoch1900.AddDays(days4).AddMinutes(U16());
                    }
                    int days = I32();
                    long ticks = U32();
                    return Epoch1900.AddDays(days).AddTicks((ticks * 10000000L + 150) / 300);
            }
        }
    }

    /// <summary>
    /// Builds a TDS reply message: tokens, COLMETADATA and ROWs in little-endian.
    /// </summary>
    public class TdsWriter
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS, as the collation ENVCHANGE and column metadata carry it.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;
        public const ushort DoneAttn = 0x20;
        private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
        private readonly MemoryStream _ms = new MemoryStream();

        public byte[] ToArray() => _ms.ToArray();
        public void U8(byte v) => _ms.WriteByte(v);
        public void U16(int v) => Raw(BitConverter.GetBytes((ushort)v));
        public void I32(int v) => Raw(BitConverter.GetBytes(v));
        public void U64(ulong v) => Raw(BitConverter.GetBytes(v));
        public void Raw(byte[] b) => _ms.Write(b, 0, b.Length);

        public void BVarChar(string s)
        {
            U8((byte)s.Length);
            Raw(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            U16(s.Length);
            Raw(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>ENVCHANGE with B_VARCHAR values (database, packet size).</summary>
        public void EnvChange(byte type, string newValue, string oldValue)
        {
            U8(0xE3);
            U16(3 + 2 * (newValue.Length + oldValue.Length));
            U8(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        /// <summary>ENVCHANGE with B_VARBYTE values (collation, transactions).</summary>
        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            U8(0xE3);
            U16(3 + newValue.Length + oldValue.Length);
            U8(type);
            U8((byte)newValue.Length);
            Raw(newValue);
            U8((byte)oldValue.Length);
            Raw(oldValue);
        }

        public void LoginAck(string program)
        {
            U8(0xAD);
            U16(1 + 4 + 1 + 2 * program.Length + 4);
            U8(1);
            // The interface and TDS version bytes here and the server version bytes below are
            // fixed, whatever version the client's login asked for; SQL Server answers with the
            // TDS version it agrees on with the client.
            Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(program);
            Raw(new byte[] { 12, 0, 0x07, 0xD0 });
        }

        /// <summary>ERROR token: number, state 1, class 16, so that the client throws SqlException.</summary>
        public void Error(int number, string message, string procName, byte severity = 16)
        {
            if (message.Length > 4000)
            {
                message = message.Substring(0, 4000);
            }
            const string server = "STANDIN";
            U8(0xAA);
            U16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 2 * procName.Length + 4);
            I32(number);
            U8(1);
            U8(severity);
            UsVarChar(message);
            BVarChar(server);
            BVarChar(procName);
            // The line number is always 1 here; SQL Server reports the line of the batch or
            // procedure where the error arose.
            I32(1);
        }

        public void Done(byte token, ushort status, long count)
        {
            U8(token);
            U16(status);
            // CurCmd is the same fixed value for every DONE, DONEPROC or DONEINPROC written here;
            // SQL Server sends the command code of the statement the token closes.
            U16(0xC1);
            U64((ulong)count);
        }

        public void ReturnStatus(int value)
        {
            U8(0x79);
            I32(value);
        }

        /// <summary>COLMETADATA then one ROW per row of the set.</summary>
        public void Result(ResultSet set)
        {
            U8(0x81);
            U16(set.Names.Count);
            for (int i = 0; i < set.Names.Count; i++)
            {
                I32(0);
                U16(0x0009);
                TypeInfo(set.Kinds[i], set.Scales[i], set.Long[i]);
                BVarChar(set.Names[i]);
            }
            foreach (object[] row in set.Rows)
            {
                U8(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Value(set.Kinds[i], set.Scales[i], set.Long[i], row[i]);
                }
            }
        }

        private void TypeInfo(ColumnKind kind, byte scale, bool isLong)
        {
            switch (kind)
            {
                case ColumnKind.Int16: U8(0x26); U8(2); break;
                case ColumnKind.Int32: U8(0x26); U8(4); break;
                case ColumnKind.Int64: U8(0x26); U8(8); break;
                case ColumnKind.Boolean: U8(0x68); U8(1); break;
                case ColumnKind.Double: U8(0x6D); U8(8); break;
                case ColumnKind.Single: U8(0x6D); U8(4); break;
                case ColumnKind.DateTime: U8(0x6F); U8(8); break;
                case ColumnKind.Decimal: U8(0x6C); U8(17); U8(38); U8(scale); break;
                case ColumnKind.String: U8(0xE7); U16(isLong ? 0xFFFF : 8000); Raw(Collation); break;
                case ColumnKind.Binary: U8(0xA5); U16(isLong ? 0xFFFF : 8000); break;
            }
        }

        private void Value(ColumnKind kind, byte scale, bool isLong, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (kind)
            {
                case ColumnKind.String:
                case ColumnKind.Binary:
                    byte[] b = isNull ? null : kind == ColumnKind.String ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
                    if (isLong)
                    {
                        Plp(b);
                    }
                    else if (b == null)
                    {
                        U16(0xFFFF);
                    }
                    else
                    {
                        U16(b.Length);
                        Raw(b);
                    }
                    return;
            }
            if (isNull)
            {
                U8(0);
                return;
            }
            switch (kind)
            {
                case ColumnKind.Int16: U8(2); Raw(BitConverter.GetBytes(Convert.ToInt16(v))); break;
                case ColumnKind.Int32: U8(4); I32(Convert.ToInt32(v)); break;
                case ColumnKind.Int64: U8(8); Raw(BitConverter.GetBytes(Convert.ToInt64(v))); break;
                case ColumnKind.Boolean: U8(1); U8((byte)((bool)v ? 1 : 0)); break;
                case ColumnKind.Double: U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                case ColumnKind.Single: U8(4); Raw(BitConverter.GetBytes(Convert.ToSingle(v))); break;
                case ColumnKind.DateTime:
                {
                    DateTime dt = (DateTime)v;
                    int days = (dt.Date - Epoch1900).Days;
                    long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400)
                    {
                        days++;
                        ticks = 0;
                    }
                    U8(8);
                    I32(days);
                    I32((int)(uint)ticks);
                    break;
                }
                case ColumnKind.Decimal:
                {
                    SqlDecimal d = SqlDecimal.ConvertToPrecScale(new SqlDecimal((decimal)v), 38, scale);
                    U8(17);
                    U8((byte)(d.IsPositive ? 1 : 0));
                    foreach (int part in d.Data)
                    {
                        I32(part);
                    }
                    break;
                }
            }
        }

        private void Plp(byte[] b)
        {
            if (b == null)
            {
                U64(ulong.MaxValue);
                return;
            }
            U64((ulong)b.Length);
            if (b.Length > 0)
            {
                I32(b.Length);
                Raw(b);
            }
            I32(0);
        }
    }
}

/*
 * Turns MariaDB results into TDS tokens and reads the RPC parameters a client sends. Columns.Of
 * picks a Kind for each result column from its .NET field type, and ColMetadata and Row then write
 * that kind's TDS type and values. Done, Error, EnvChange and LoginAck write the other tokens of a
 * reply into the same buffer, which the session sends. TdsReader walks an RPC body and turns each
 * parameter's TYPE_INFO and value into a .NET object or DBNull.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

// How a MariaDB result column is sent to the client, chosen from the .NET type MySqlConnector
// reports for it: BIGINT -> bigint, INT -> int, BOOLEAN/TINYINT(1) -> bit, DATETIME -> datetime,
// DECIMAL -> decimal(38,s), DOUBLE -> float, text -> nvarchar(max), blobs -> varbinary(max).
enum Kind { TinyInt, SmallInt, Int, BigInt, Bit, Real, Float, DateTime, Decimal, Text, Binary }

sealed record Column(string Name, Kind Kind, byte Scale);

static class Columns
{
    public static Column[] Of(MySqlDataReader reader)
    {
        var schema = reader.GetColumnSchema();
        return Enumerable.Range(0, reader.FieldCount).Select(i =>
        {
            Type t = reader.GetFieldType(i);
            Kind kind =
                t == typeof(bool) ? Kind.Bit :
                t == typeof(long) || t == typeof(ulong) || t == typeof(uint) ? Kind.BigInt :
                t == typeof(int) || t == typeof(ushort) ? Kind.Int :
                t == typeof(short) || t == typeof(sbyte) ? Kind.SmallInt :
                t == typeof(byte) ? Kind.TinyInt :
                t == typeof(float) ? Kind.Real :
                t == typeof(double) ? Kind.Float :
                t == typeof(decimal) ? Kind.Decimal :
                t == typeof(DateTime) ? Kind.DateTime :
                t == typeof(byte[]) ? Kind.Binary : Kind.Text;
            byte scale = (byte)Math.Clamp(schema[i].NumericScale ?? 0, 0, 38);
            return new Column(reader.GetName(i), kind, scale);
        }).ToArray();
    }
}

// Builds the token stream of one reply message (little-endian, as TDS tokens are).
sealed class TokenWriter
{
    public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, comparison flags, sort id 52.
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly DateTime SqlEpoch = new(1900, 1, 1);

    readonly MemoryStream ms = new();

    public byte[] ToArray() => ms.ToArray();

    void U8(int v) => ms.WriteByte((byte)v);
    void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); ms.Write(b); }
    void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); ms.Write(b); }
    void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); ms.Write(b); }
    void Raw(ReadOnlySpan<byte> b) => ms.Write(b);

    // B_VARCHAR: a length in characters (one byte) and UTF-16 text.
    public static byte[] BVarChar(string s)
    {
        if (s.Length > 255) s = s[..255];
        return [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        U8(0xE3);
        U16(1 + newValue.Length + oldValue.Length);
        U8(type); Raw(newValue); Raw(oldValue);
    }

    public void LoginAck()
    {
        byte[] name = BVarChar("Microsoft SQL Server");
        U8(0xAD);
        U16(1 + 4 + name.Length + 4);
        U8(1);                      // interface: T-SQL
        Raw([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
        Raw(name);
        Raw([16, 0, 0x07, 0xD0]);   // version 16.0.2000
    }

    // Writes a DONE, DONEPROC or DONEINPROC token; returns where its status sits.
    public int Done(byte token, ushort status, ushort curCmd, long rows)
    {
        U8(token);
        int at = (int)ms.Position;
        U16(status); U16(curCmd); I64(rows);
        return at;
    }

    // The last DONE of a batch must not carry DONE_MORE.
    public void ClearMore(int statusAt)
    {
        if (statusAt >= 0) ms.GetBuffer()[statusAt] &= 0xFE;
    }

    public void Error(int number, string message, byte severity = 16)
    {
        if (message.Length > 4000) message = message[..4000];
        byte[] text = Encoding.Unicode.GetBytes(message), server = BVarChar("RccpStandIn"), proc = BVarChar("");
        U8(0xAA);
        U16(4 + 1 + 1 + 2 + text.Length + server.Length + proc.Length + 4);
        // The state written here is always 1, and so is the line number written below. SQL Server,
        // by contrast, reports the real state and the line of the failing statement.
        I32(number); U8(1); U8(severity);
        U16(message.Length); Raw(text);
        Raw(server); Raw(proc);
        I32(1); // line number
    }

    public void ReturnStatus(int value) { U8(0x79); I32(value); }

    public void ColMetadata(Column[] columns)
    {
        U8(0x81);
        U16(columns.Length);
        foreach (var c in columns)
        {
            I32(0);      // user type
            // Every column is flagged nullable, unlike SQL Server, which clears this flag for
            // columns declared NOT NULL.
            U16(0x0001); // nullable
            switch (c.Kind)
            {
                case Kind.TinyInt: U8(0x26); U8(1); break; // INTN
                case Kind.SmallInt: U8(0x26); U8(2); break;
                case Kind.Int: U8(0x26); U8(4); break;
                case Kind.BigInt: U8(0x26); U8(8); break;
                case Kind.Bit: U8(0x68); U8(1); break;      // BITN
                case Kind.Real: U8(0x6D); U8(4); break;     // FLTN
                case Kind.Float: U8(0x6D); U8(8); break;
                case Kind.DateTime: U8(0x6F); U8(8); break; // DATETIMN
                // The precision is always 38, whatever the column's own is, unlike SQL Server,
                // which sends the declared precision.
                case Kind.Decimal: U8(0x6A); U8(17); U8(38); U8(c.Scale); break; // DECIMALN
                case Kind.Text: U8(0xE7); U16(0xFFFF); Raw(Collation); break;    // NVARCHAR(MAX)
                case Kind.Binary: U8(0xA5); U16(0xFFFF); break;                 // VARBINARY(MAX)
            }
            Raw(BVarChar(c.Name));
        }
    }

    public void Row(Column[] columns, MySqlDataReader reader)
    {
        U8(0xD1);
        for (int i = 0; i < columns.Length; i++)
        {
            var c = columns[i];
            object v = reader.GetValue(i);
            bool isNull = v is DBNull;
            switch (c.Kind)
            {
                case Kind.Text or Kind.Binary:
                    if (isNull) { I64(-1); break; } // PLP NULL
                    byte[] bytes = v as byte[] ?? Encoding.Unicode.GetBytes(
                        v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
                    I64(bytes.Length);
                    if (bytes.Length > 0) { I32(bytes.Length); Raw(bytes); }
                    I32(0); // PLP terminator
                    break;
                case var _ when isNull: U8(0); break;
                case Kind.TinyInt: U8(1); U8(Convert.ToByte(v)); break;
                case Kind.SmallInt: U8(2); U16(Convert.ToInt16(v)); break;
                case Kind.Int: U8(4); I32(Convert.ToInt32(v)); break;
                case Kind.BigInt: U8(8); I64(v is ulong u ? unchecked((long)u) : Convert.ToInt64(v)); break;
                case Kind.Bit: U8(1); U8(Convert.ToBoolean(v) ? 1 : 0); break;
                case Kind.Real: U8(4); Raw(BitConverter.GetBytes(Convert.ToSingle(v))); break;
                case Kind.Float: U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                case Kind.DateTime: U8(8); WriteDateTime((DateTime)v); break;
                case Kind.Decimal: U8(17); WriteDecimal(Convert.ToDecimal(v), c.Scale); break;
            }
        }
    }

    // datetime: days since 1900-01-01, then the time of day in 1/300 seconds.
    void WriteDateTime(DateTime d)
    {
        int days = (d.Date - SqlEpoch).Days;
        long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
        if (ticks >= 300L * 86400) { days++; ticks = 0; }
        I32(days); I32((int)ticks);
    }

    // decimal: a sign byte (1 = positive) and the value times 10^scale as a 16-byte integer.
    void WriteDecimal(decimal v, byte scale)
    {
        v = Math.Round(v, Math.Min((int)scale, 28));
        int[] bits = decimal.GetBits(v);
        int k = (bits[3] >> 16) & 0xFF;
        var m = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        if (scale > k) m *= BigInteger.Pow(10, scale - k);
        var mag = new byte[16];
        m.ToByteArray(isUnsigned: true).AsSpan(0, Math.Min(16, m.GetByteCount(true))).CopyTo(mag);
        U8(v < 0 ? 0 : 1);
        Raw(mag);
    }
}

// Reads the client's side of a message: RPC parameter values with their TYPE_INFO.
sealed class TdsReader(byte[] data, int pos)
{
    static readonly DateTime SqlEpoch = new(1900, 1, 1);
    public bool End => pos >= data.Length;
    public byte Peek() => data[pos];
    public int U8() => data[pos++];
    public int U16() { int v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos)); pos += 2; return v; }
    public int I32() { int v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos)); pos += 4; return v; }
    public byte[] Bytes(int n) { var b = data.AsSpan(pos, n).ToArray(); pos += n; return b; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

    // Little-endian unsigned integer of n bytes (n up to 8).
    long UInt(int n) { long v = 0; for (int i = n - 1; i >= 0; i--) v = (v << 8) | data[pos + i]; pos += n; return v; }

    public object TypedValue()
    {
        int type = U8();
        switch (type)
        {
            case 0x26: // INTN
            {
                U8(); int n = U8();
                return n switch
                {
                    0 => DBNull.Value, 1 => (byte)UInt(1), 2 => (short)UInt(2), 4 => (int)UInt(4),
                    _ => UInt(8),
                };
            }
            case 0x68: { U8(); return U8() == 0 ? DBNull.Value : (object)(U8() != 0); } // BITN
            case 0x6D: // FLTN
            {
                U8(); int n = U8();
                if (n == 0) return DBNull.Value;
                long bits = UInt(n);
                return n == 4 ? BitConverter.Int32BitsToSingle((int)bits) : BitConverter.Int64BitsToDouble(bits);
            }
            case 0x6F: // DATETIMN
            {
                U8(); int n = U8();
                if (n == 0) return DBNull.Value;
                if (n == 4) { int d = (int)UInt(2), min = (int)UInt(2); return SqlEpoch.AddDays(d).AddMinutes(min); }
                int days = I32(); long t = UInt(4);
                return SqlEpoch.AddDays(days).AddMilliseconds((long)(t / 0.3 + 0.5));
            }
            case 0x6A or 0x6C: // DECIMALN / NUMERICN
            {
                U8(); U8(); int scale = U8(); int n = U8();
                if (n == 0) return DBNull.Value;
                bool positive = U8() == 1;
                var m = new BigInteger(Bytes(n - 1), isUnsigned: true);
                decimal v = (decimal)m / (decimal)BigInteger.Pow(10, scale);
                return positive ? v : -v;
            }
            case 0x24: { U8(); int n = U8(); return n == 0 ? DBNull.Value : new Guid(Bytes(16)); } // GUIDN
            case 0x28: { int n = U8(); return n == 0 ? DBNull.Value : new DateTime(1, 1, 1).AddDays(UInt(3)); } // DATEN
            case 0x29 or 0x2A or 0x2B: // TIMEN, DATETIME2N, DATETIMEOFFSETN
            {
                int scale = U8(); int n = U8();
                if (n == 0) return DBNull.Value;
                int timeLength = n - (type == 0x29 ? 0 : 3) - (type == 0x2B ? 2 : 0);
                var time = TimeSpan.FromTicks(UInt(timeLength) * (long)Math.Pow(10, 7 - scale));
                if (type == 0x29) return time;
                var value = new DateTime(1, 1, 1).AddDays(UInt(3)).Add(time);
                if (type == 0x2B) { short offset = (short)UInt(2); return new DateTimeOffset(value, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(offset)); }
                return value;
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // N/VAR/CHAR, VAR/BINARY
            {
                int max = U16();
                bool text = type is not (0xA5 or 0xAD);
                // The collation is skipped, and VARCHAR and TEXT bytes are decoded as Latin-1. SQL
                // Server, by contrast, decodes them with the code page of the collation that the
                // client sent.
                if (text) Bytes(5); // collation
                if (max == 0xFFFF) return Decode(type, Plp());
                int len = U16();
                return Decode(type, len == 0xFFFF ? null : Bytes(len));
            }
            case 0x63 or 0x23 or 0x22: // NTEXT, TEXT, IMAGE
            {
                I32();
                if (type != 0x22) Bytes(5);
                int len = I32();
                return Decode(type, len < 0 ? null : Bytes(len));
            }
            default: throw new NotSupportedException($"parameter type 0x{type:X2} is not supported");
        }
    }

    static object Decode(int type, byte[]? bytes) =>
        bytes == null ? DBNull.Value :
        type is 0xE7 or 0xEF or 0x63 ? Encoding.Unicode.GetString(bytes) :
        type is 0xA7 or 0xAF or 0x23 ? Encoding.Latin1.GetString(bytes) : bytes;

    // Partially length-prefixed value (MAX types): total length, then chunks up to a zero chunk.
    byte[]? Plp()
    {
        long total = (long)UInt(8);
        if (total == -1) return null;
        var all = new MemoryStream();
        for (int chunk = I32(); chunk != 0; chunk = I32()) all.Write(Bytes(chunk));
        return all.ToArray();
    }
}

// Stand-in for SQL Server: writes TDS response tokens and the TYPE_INFO and values of the SqlTypes in Engine.cs.
// Tokens: ENVCHANGE, INFO/ERROR, LOGINACK, COLMETADATA/ROW, DONE/DONEPROC/DONEINPROC, RETURNSTATUS, RETURNVALUE.
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn.Tds
{
    internal sealed class TokenWriter
    {
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        public const ushort CommandSelect = 0xC1, CommandInsert = 0xC3;   // DONE CurCmd; INSERT stands for any row count

        /// <summary>Code page 1252 of the server collation, for varchar/char.</summary>
        public static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);

        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, compare flags, sort id 52.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        private readonly MemoryStream ms = new MemoryStream();

        /// <summary>The tokens written so far.</summary>
        public MemoryStream Stream => ms;

        /// <summary>How a SqlType travels: TDS type token, its size field, decimal scale.</summary>
        private readonly struct Wire
        {
            public readonly byte Token;
            public readonly int Size;
            public readonly byte Scale;
            public Wire(byte token, int size, byte scale = 0) { Token = token; Size = size; Scale = scale; }
            public bool Plp => Size == 0xFFFF && Token != 0x62;
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            long at = BeginToken(0xE3);
            U8(type);
            BVarChar(newValue);
            BVarChar(oldValue);
            EndToken(at);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            long at = BeginToken(0xE3);
            U8(type);
            U8((byte)newValue.Length);
            ms.Write(newValue);
            U8((byte)oldValue.Length);
            ms.Write(oldValue);
            EndToken(at);
        }

        /// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
        public void Message(bool error, int number, byte state, byte severity, string text, string server, string proc, int line)
        {
            long at = BeginToken(error ? (byte)0xAA : (byte)0xAB);
            I32(number);
            U8(state);
            U8(severity);
            text ??= "";
            if (text.Length > 8000) text = text.Substring(0, 8000);
            U16((ushort)text.Length);
            ms.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(server);
            BVarChar(proc);
            I32(line);
            EndToken(at);
        }

        /// <summary>LOGINACK: T-SQL interface, TDS 7.4, server name and version 15.0.2000.</summary>
        public void LoginAck()
        {
            long at = BeginToken(0xAD);
            U8(1);
            // TDS 7.4 is acknowledged whatever version the client asked for in LOGIN7, whereas SQL
            // Server acknowledges the version it settles on with the client, which can be lower.
            ms.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar("Microsoft SQL Server");
            ms.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            EndToken(at);
        }

        public void DoneToken(byte token, ushort status, ushort command, long count)
        {
            U8(token);
            U16(status);
            U16(command);
            U64((ulong)count);
        }

        public void ReturnStatus(int status)
        {
            U8(0x79);
            I32(status);
        }

        /// <summary>RETURNVALUE for an OUTPUT parameter, typed as the parameter's value.</summary>
        public void ReturnValue(int ordinal, string name, SqlValue value)
        {
            value ??= new SqlValue(SqlType.NVarChar, null);
            var wire = WireOf(value.Type, value.Length, value.Type == SqlType.Decimal && value.Value != null ? ScaleOf(value.Value) : (byte)18);
            U8(0xAC);
            U16((ushort)ordinal);
            BVarChar(name);
            U8(0x01);     // output parameter
            U32(0);       // user type
            U16(0x0001);  // nullable
            TypeInfo(wire);
            Value(wire, value.Value);
        }

        /// <summary>COLMETADATA and one ROW per row. A decimal column gets the largest scale of its values.</summary>
        public void ResultSet(ResultSet rs)
        {
            var wires = new Wire[rs.Columns.Count];
            for (int i = 0; i < wires.Length; i++)
            {
                byte? scale = null;
                if (rs.Columns[i].Type == SqlType.Decimal)
                    foreach (var row in rs.Rows)
                        if (row[i] != null && row[i] != DBNull.Value && (scale == null || ScaleOf(row[i]) > scale)) scale = ScaleOf(row[i]);
                wires[i] = WireOf(rs.Columns[i].Type, rs.Columns[i].Length, scale ?? 18);
            }

            U8(0x81);
            U16((ushort)wires.Length);
            for (int i = 0; i < wires.Length; i++)
            {
                U32(0);       // user type
                // Every column is sent with user type 0 and only the nullable flag set, whereas
                // SQL Server derives these flags from each column's definition, including its
                // identity, computed and updatable flags.
                U16(0x0001);  // nullable
                TypeInfo(wires[i]);
                BVarChar(rs.Columns[i].Name);
            }
            foreach (var row in rs.Rows)
            {
                U8(0xD1);
                for (int i = 0; i < wires.Length; i++) Value(wires[i], row[i]);
            }
        }

        private static Wire WireOf(SqlType type, int length, byte scale)
        {
            switch (type)
            {
                case SqlType.Bit: return new Wire(0x68, 1);
                case SqlType.TinyInt: return new Wire(0x26, 1);
                case SqlType.SmallInt: return new Wire(0x26, 2);
                case SqlType.Int: return new Wire(0x26, 4);
                case SqlType.BigInt: return new Wire(0x26, 8);
                case SqlType.Float: return new Wire(0x6D, 8);
                // Every decimal goes out as decimal(38, scale) with a 17-byte value, and the scale
                // comes from the values themselves, whereas SQL Server sends each column's
                // declared precision and scale, with a value size that fits that precision.
                case SqlType.Decimal: return new Wire(0x6A, 17, scale);
                case SqlType.DateTime: return new Wire(0x6F, 8);
                // Every datetimeoffset goes out at scale 7 in 10 bytes, whereas SQL Server uses
                // the declared scale and a matching, possibly shorter, value size.
                case SqlType.DateTimeOffset: return new Wire(0x2B, 10, 7);
                case SqlType.UniqueIdentifier: return new Wire(0x24, 16);
                case SqlType.SqlVariant: return new Wire(0x62, 8009);
                case SqlType.NVarChar: return new Wire(0xE7, length > 0 && length <= 4000 ? length * 2 : 0xFFFF);
                case SqlType.NChar: return length > 0 && length <= 4000 ? new Wire(0xEF, length * 2) : new Wire(0xE7, 0xFFFF);
                case SqlType.VarChar: return new Wire(0xA7, length > 0 && length <= 8000 ? length : 0xFFFF);
                case SqlType.Char: return length > 0 && length <= 8000 ? new Wire(0xAF, length) : new Wire(0xA7, 0xFFFF);
                case SqlType.VarBinary: return new Wire(0xA5, length > 0 && length <= 8000 ? length : 0xFFFF);
                default: throw new NotSupportedException($"SqlType {type}");
            }
        }

        private void TypeInfo(Wire wire)
        {
            U8(wire.Token);
            switch (wire.Token)
            {
                case 0x6A: U8(17); U8(38); U8(wire.Scale); break;
                case 0x2B: U8(wire.Scale); break;
                case 0x62: U32((uint)wire.Size); break;
                case 0xA5: U16((ushort)wire.Size); break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: U16((ushort)wire.Size); ms.Write(Collation); break;
                default: U8((byte)wire.Size); break;
            }
        }

        private void Value(Wire wire, object v)
        {
            if (v == null || v == DBNull.Value)
            {
                if (wire.Plp) U64(ulong.MaxValue);
                else if (wire.Token == 0x62) U32(0);
                else if (wire.Token is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5) U16(0xFFFF);
                else U8(0);
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            switch (wire.Token)
            {
                case 0x68: U8(1); U8(Convert.ToBoolean(v, inv) ? (byte)1 : (byte)0); break;
                case 0x26:
                    U8((byte)wire.Size);
                    if (wire.Size == 1) U8(Convert.ToByte(v, inv));
                    else if (wire.Size == 2) U16((ushort)Convert.ToInt16(v, inv));
                    else if (wire.Size == 4) I32(Convert.ToInt32(v, inv));
                    else U64((ulong)Convert.ToInt64(v, inv));
                    break;
                case 0x6D: U8(8); U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv))); break;
                case 0x6A: U8(17); ms.Write(DecimalBytes(Convert.ToDecimal(v, inv), wire.Scale)); break;
                case 0x6F: U8(8); ms.Write(DateTimeBytes(ToDateTime(v))); break;
                case 0x2B: U8(10); ms.Write(DateTimeOffsetBytes(v is DateTimeOffset o ? o : new DateTimeOffset(ToDateTime(v).Ticks, TimeSpan.Zero))); break;
                case 0x24: U8(16); ms.Write((v is Guid g ? g : Guid.Parse(v.ToString())).ToByteArray()); break;
                case 0x62: Variant(v); break;
                default:
                    byte[] bytes = wire.Token == 0xA5 ? (byte[])v
                        : (wire.Token is 0xE7 or 0xEF ? Encoding.Unicode : Ansi).GetBytes(v as string ?? Convert.ToString(v, inv));
                    if (!wire.Plp) { U16((ushort)bytes.Length); ms.Write(bytes); break; }
                    U64((ulong)bytes.Length);
                    if (bytes.Length > 0) { U32((uint)bytes.Length); ms.Write(bytes); }
                    U32(0);
                    break;
            }
        }

        /// <summary>A sql_variant value whose base type follows the CLR type of the value.</summary>
        private void Variant(object v)
        {
            byte type;
            byte[] props = Array.Empty<byte>(), data;
            switch (v)
            {
                case bool b: type = 0x32; data = new[] { b ? (byte)1 : (byte)0 }; break;
                case byte b: type = 0x30; data = new[] { b }; break;
                case short s: type = 0x34; data = BitConverter.GetBytes(s); break;
                case int i: type = 0x38; data = BitConverter.GetBytes(i); break;
                case long l: type = 0x7F; data = BitConverter.GetBytes(l); break;
                // A float value becomes an 8-byte float(53) base type, whereas SQL Server keeps a
                // real stored in sql_variant as a 4-byte real.
                case float f: type = 0x3E; data = BitConverter.GetBytes((double)f); break;
                case double d: type = 0x3E; data = BitConverter.GetBytes(d); break;
                case decimal m: type = 0x6A; props = new byte[] { 38, ScaleOf(m) }; data = DecimalBytes(m, props[1]); break;
                case DateTime t: type = 0x3D; data = DateTimeBytes(t); break;
                case DateTimeOffset o: type = 0x2B; props = new byte[] { 7 }; data = DateTimeOffsetBytes(o); break;
                case Guid g: type = 0x24; data = g.ToByteArray(); break;
                // The max-length property is always 8000 for binary and string base types, whereas
                // SQL Server stores the declared length of the value's original type.
                case byte[] a: type = 0xA5; props = new byte[] { 0x40, 0x1F }; data = a; break;
                default:
                    type = 0xE7;
                    props = [.. Collation, 0x40, 0x1F];   // collation, max length 8000
                    data = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    break;
            }
            U32((uint)(2 + props.Length + data.Length));
            U8(type);
            U8((byte)props.Length);
            ms.Write(props);
            ms.Write(data);
        }

        private static DateTime ToDateTime(object v) =>
            v is DateTimeOffset o ? o.DateTime : Convert.ToDateTime(v, CultureInfo.InvariantCulture);

        private static byte ScaleOf(object v) =>
            (byte)((decimal.GetBits(Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16) & 0xFF);

        /// <summary>datetime: days since 1900-01-01, then 1/300 seconds since midnight.</summary>
        private static byte[] DateTimeBytes(DateTime t)
        {
            int days = (t.Date - SqlEpoch).Days;
            long ticks300 = (t.TimeOfDay.Ticks * 3 + 50000) / 100000;
            if (ticks300 >= 300L * 86400) { days++; ticks300 = 0; }
            var bytes = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, days);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)ticks300);
            return bytes;
        }

        /// <summary>datetimeoffset(7): UTC time of day in 100 ns (5 bytes), UTC days since 0001-01-01 (3 bytes), offset minutes.</summary>
        private static byte[] DateTimeOffsetBytes(DateTimeOffset o)
        {
            var bytes = new byte[10];
            long time = o.UtcTicks % TimeSpan.TicksPerDay, days = o.UtcTicks / TimeSpan.TicksPerDay;
            for (int i = 0; i < 5; i++) bytes[i] = (byte)(time >> (8 * i));
            for (int i = 0; i < 3; i++) bytes[5 + i] = (byte)(days >> (8 * i));
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(8), (short)o.Offset.TotalMinutes);
            return bytes;
        }

        /// <summary>decimal(38, scale): sign byte, then the magnitude at that scale in 16 bytes.</summary>
        private static byte[] DecimalBytes(decimal m, byte scale)
        {
            int[] bits = decimal.GetBits(m);
            var magnitude = (new BigInteger((uint)bits[2]) << 64) + ((ulong)(uint)bits[1] << 32 | (uint)bits[0]);
            int valueScale = (bits[3] >> 16) & 0xFF;
            magnitude = scale >= valueScale ? magnitude * BigInteger.Pow(10, scale - valueScale) : magnitude / BigInteger.Pow(10, valueScale - scale);
            var bytes = new byte[17];
            bytes[0] = m < 0 ? (byte)0 : (byte)1;
            if (!magnitude.TryWriteBytes(bytes.AsSpan(1), out _, isUnsigned: true)) throw new OverflowException($"{m} does not fit decimal(38,{scale}).");
            return bytes;
        }

        private long BeginToken(byte token)
        {
            U8(token);
            U16(0);
            return ms.Position;
        }

        private void EndToken(long start)
        {
            long end = ms.Position;
            ms.Position = start - 2;
            U16((ushort)(end - start));
            ms.Position = end;
        }

        private void BVarChar(string s)
        {
            s ??= "";
            if (s.Length > 255) s = s.Substring(0, 255);
            U8((byte)s.Length);
            ms.Write(Encoding.Unicode.GetBytes(s));
        }

        private void U8(byte v) => ms.WriteByte(v);
        private void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); ms.Write(b); }
        private void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); ms.Write(b); }
        private void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); ms.Write(b); }
        private void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); ms.Write(b); }
    }
}

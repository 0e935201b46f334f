// Stand-in for SQL Server: decodes client requests (PRELOGIN options, LOGIN7, SQL batch, RPC with typed parameters).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn.Tds
{
    internal sealed class Login7
    {
        public int PacketSize;
        public bool IntegratedSecurity;
        public string HostName, UserName, AppName, ServerName, Database;
    }

    /// <summary>One procedure call of an RPC request: by name, or by ProcID (then ProcName is null).</summary>
    internal sealed class RpcCall
    {
        public string ProcName;
        public ushort ProcId;
        public readonly List<Parameter> Parameters = new List<Parameter>();
    }

    internal sealed class RequestDecoder
    {
        private readonly byte[] data;
        private int pos;

        private RequestDecoder(byte[] data) { this.data = data; }

        /// <summary>PRELOGIN: option token → option data.</summary>
        public static Dictionary<byte, byte[]> PreLogin(byte[] payload)
        {
            var options = new Dictionary<byte, byte[]>();
            for (int i = 0; payload[i] != 0xFF; i += 5)
            {
                int offset = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 1));
                int length = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i + 3));
                options[payload[i]] = payload.AsSpan(offset, length).ToArray();
            }
            return options;
        }

        /// <summary>
        /// Only the packet size, the integrated-security flag and five names are decoded; the
        /// password, the requested TDS version, the language, the client program version and the
        /// feature extensions are never read, whereas SQL Server reads and acts on them during
        /// login.
        /// </summary>
        public static Login7 Login(byte[] payload)
        {
            // Each string is an (offset, length in characters) pair in the fixed part of LOGIN7.
            string Text(int at) => Encoding.Unicode.GetString(payload, BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at)),
                                                             BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at + 2)) * 2);
            return new Login7
            {
                PacketSize = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8)),
                IntegratedSecurity = (payload[25] & 0x80) != 0,   // OptionFlags2.fIntSecurity
                HostName = Text(36),
                UserName = Text(40),
                AppName = Text(48),
                ServerName = Text(52),
                Database = Text(68),
            };
        }

        public static string SqlBatch(byte[] payload)
        {
            var r = new RequestDecoder(payload);
            r.SkipAllHeaders();
            return Encoding.Unicode.GetString(payload, r.pos, payload.Length - r.pos);
        }

        public static List<RpcCall> Rpc(byte[] payload)
        {
            var r = new RequestDecoder(payload);
            r.SkipAllHeaders();
            var calls = new List<RpcCall>();
            while (true)
            {
                var call = new RpcCall();
                ushort nameLength = r.U16();
                if (nameLength == 0xFFFF) call.ProcId = r.U16();
                else call.ProcName = r.Chars(nameLength);
                // The option flags are dropped, so a call sent WITH RECOMPILE or with the
                // no-metadata flag runs as a plain call, unlike SQL Server, which honours both.
                r.U16();   // option flags
                while (r.pos < payload.Length && payload[r.pos] != 0xFF && payload[r.pos] != 0xFE)
                {
                    var parameter = new Parameter { Name = r.Chars(r.U8()) };
                    // Only the by-reference bit of the status byte is kept; a parameter marked
                    // fDefaultValue still takes whatever value follows, whereas SQL Server
                    // substitutes the procedure's declared default.
                    parameter.IsOutput = (r.U8() & 0x01) != 0;   // fByRefValue
                    parameter.Value = r.TypedValue();
                    call.Parameters.Add(parameter);
                }
                calls.Add(call);
                if (r.pos >= payload.Length) return calls;
                r.pos++;   // BatchFlag / NoExecFlag: another call follows
            }
        }

        /// <summary>
        /// The ALL_HEADERS block is skipped unread, so its transaction descriptor and outstanding
        /// request count have no effect here, whereas SQL Server uses the descriptor to run the
        /// request inside the client's transaction.
        /// </summary>
        private void SkipAllHeaders() => pos += (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos));

        private byte U8() => data[pos++];
        private ushort U16() { pos += 2; return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos - 2)); }
        private uint U32() { pos += 4; return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos - 4)); }
        private ReadOnlySpan<byte> Bytes(int n) { pos += n; return data.AsSpan(pos - n, n); }
        private string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

        /// <summary>A TYPE_INFO followed by its value, as in an RPC parameter.</summary>
        private SqlValue TypedValue()
        {
            byte type = U8();
            int maxLength = 0;
            byte scale = 0;
            bool ushortLength = false;
            switch (type)
            {
                case 0x1F: return new SqlValue(SqlType.NVarChar, null);                           // NULLTYPE
                case 0x30: case 0x32: return Decode(type, false, Bytes(1), 0, 0);                  // INT1, BIT
                case 0x34: return Decode(type, false, Bytes(2), 0, 0);                             // INT2
                case 0x38: case 0x3B: return Decode(type, false, Bytes(4), 0, 0);                  // INT4, FLT4
                case 0x3D: case 0x3E: case 0x7F: return Decode(type, false, Bytes(8), 0, 0);       // DATETIME, FLT8, INT8
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F: maxLength = U8(); break;    // GUID, INTN, BITN, FLTN, DATETIMN
                case 0x6A: case 0x6C: maxLength = U8(); U8(); scale = U8(); break;                 // DECIMALN, NUMERICN
                case 0x28: break;                                                                  // DATEN
                case 0x29: case 0x2A: case 0x2B: scale = U8(); break;                              // TIMEN, DATETIME2N, DATETIMEOFFSETN
                case 0xA5: case 0xAD: maxLength = U16(); ushortLength = true; break;               // BIGVARBIN, BIGBINARY
                // The five collation bytes are skipped, and varchar and char data is later read as
                // code page 1252 whatever collation those bytes name; SQL Server decodes such data
                // by the collation it was sent with.
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: maxLength = U16(); Bytes(5); ushortLength = true; break; // (N)(VAR)CHAR, collation
                case 0x62:                                                                         // SSVARIANT
                    U32();
                    int total = (int)U32();
                    return total == 0 ? new SqlValue(SqlType.SqlVariant, null) : Variant(total);
                // Types with no case here, such as money, smallmoney, smalldatetime, xml, text,
                // ntext, image and table-valued parameters, throw, whereas SQL Server accepts all
                // of them as RPC parameters.
                default: throw new NotSupportedException($"The stand-in does not handle parameters of TDS type 0x{type:X2}.");
            }
            SqlValue value;
            if (ushortLength && maxLength == 0xFFFF)
            {
                byte[] plp = Plp();
                value = Decode(type, plp == null, plp, scale, maxLength);
            }
            else
            {
                int length = ushortLength ? U16() : U8();
                bool isNull = ushortLength ? length == 0xFFFF : length == 0;
                value = Decode(type, isNull, isNull ? default : Bytes(length), scale, maxLength);
            }
            if (ushortLength) value.Length = maxLength == 0xFFFF ? -1 : type == 0xE7 || type == 0xEF ? maxLength / 2 : maxLength;
            return value;
        }

        private byte[] Plp()
        {
            ulong total = BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
            if (total == ulong.MaxValue) return null;
            var result = new MemoryStream(total < int.MaxValue ? (int)total : 0);
            for (uint chunk = U32(); chunk != 0; chunk = U32()) result.Write(Bytes((int)chunk));
            return result.ToArray();
        }

        /// <summary>A sql_variant value: base type, its properties, its data; the value keeps its CLR type.</summary>
        private SqlValue Variant(int total)
        {
            byte type = U8();
            int propLength = U8();
            byte scale = type == 0x6A || type == 0x6C ? data[pos + 1] : type == 0x29 || type == 0x2A || type == 0x2B ? data[pos] : (byte)0;
            pos += propLength;
            var v = Bytes(total - 2 - propLength);
            return new SqlValue(SqlType.SqlVariant, Decode(type, false, v, scale, v.Length).Value);
        }

        /// <summary>A value of TDS type `type` from its data bytes; maxLength tells an INTN NULL's size.</summary>
        private static SqlValue Decode(byte type, bool isNull, ReadOnlySpan<byte> v, byte scale, int maxLength)
        {
            switch (type)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    switch (isNull ? maxLength : v.Length)
                    {
                        case 1: return new SqlValue(SqlType.TinyInt, isNull ? null : v[0]);
                        case 2: return new SqlValue(SqlType.SmallInt, isNull ? null : BinaryPrimitives.ReadInt16LittleEndian(v));
                        case 4: return new SqlValue(SqlType.Int, isNull ? null : BinaryPrimitives.ReadInt32LittleEndian(v));
                        default: return new SqlValue(SqlType.BigInt, isNull ? null : BinaryPrimitives.ReadInt64LittleEndian(v));
                    }
                case 0x32: case 0x68: return new SqlValue(SqlType.Bit, isNull ? null : v[0] != 0);
                case 0x3B: case 0x3E: case 0x6D:
                    return new SqlValue(SqlType.Float, isNull ? null : v.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(v) : BinaryPrimitives.ReadDoubleLittleEndian(v));
                case 0x3D: case 0x6F:
                    return new SqlValue(SqlType.DateTime, isNull ? null : new DateTime(1900, 1, 1)
                        .AddDays(BinaryPrimitives.ReadInt32LittleEndian(v))
                        .AddTicks((BinaryPrimitives.ReadUInt32LittleEndian(v.Slice(4)) * 10L + 1) / 3 * TimeSpan.TicksPerMillisecond));
                case 0x6A: case 0x6C: return new SqlValue(SqlType.Decimal, isNull ? null : ToDecimal(v, scale));
                case 0x24: return new SqlValue(SqlType.UniqueIdentifier, isNull ? null : new Guid(v));
                case 0x28: return new SqlValue(SqlType.DateTime, isNull ? null : new DateTime(Date(v)));
                case 0x29: return new SqlValue(SqlType.DateTime, isNull ? null : new DateTime(1900, 1, 1).AddTicks(Time(v, scale)));
                case 0x2A: return new SqlValue(SqlType.DateTime, isNull ? null : new DateTime(Date(v.Slice(v.Length - 3)) + Time(v.Slice(0, v.Length - 3), scale)));
                case 0x2B:
                    if (isNull) return new SqlValue(SqlType.DateTimeOffset, null);
                    var offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(v.Slice(v.Length - 2)));
                    long utc = Date(v.Slice(v.Length - 5, 3)) + Time(v.Slice(0, v.Length - 5), scale);
                    return new SqlValue(SqlType.DateTimeOffset, new DateTimeOffset(utc + offset.Ticks, offset));
                case 0xE7: return new SqlValue(SqlType.NVarChar, isNull ? null : Encoding.Unicode.GetString(v));
                case 0xEF: return new SqlValue(SqlType.NChar, isNull ? null : Encoding.Unicode.GetString(v));
                case 0xA7: return new SqlValue(SqlType.VarChar, isNull ? null : TokenWriter.Ansi.GetString(v));
                case 0xAF: return new SqlValue(SqlType.Char, isNull ? null : TokenWriter.Ansi.GetString(v));
                case 0xA5: case 0xAD: return new SqlValue(SqlType.VarBinary, isNull ? null : v.ToArray());
                default: throw new NotSupportedException($"The stand-in does not handle values of TDS type 0x{type:X2}.");
            }
        }

        private static long Date(ReadOnlySpan<byte> v) => (v[0] | v[1] << 8 | v[2] << 16) * TimeSpan.TicksPerDay;

        private static long Time(ReadOnlySpan<byte> v, byte scale)
        {
            long units = 0;
            for (int i = v.Length - 1; i >= 0; i--) units = units << 8 | v[i];
            for (int i = scale; i < 7; i++) units *= 10;
            return units;
        }

        private static decimal ToDecimal(ReadOnlySpan<byte> v, int scale)
        {
            var magnitude = new BigInteger(v.Slice(1), isUnsigned: true);
            for (; scale > 28; scale--) magnitude /= 10;
            var bytes = new byte[12];
            if (!magnitude.TryWriteBytes(bytes, out _, isUnsigned: true)) throw new OverflowException("Decimal parameter out of range.");
            return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), v[0] == 0, (byte)scale);
        }
    }
}

// Part of the SQL Server stand-in: SQL Server data types, their precedence and conversions, and how values are kept in SQLite.
using System;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn.Sql
{
    /// <summary>A T-SQL type: one of the wire types, a declared length (-1 = max), or the type of a bare NULL,
    /// or a search condition (Bool), which is no value type at all.</summary>
    sealed class TType
    {
        public readonly SqlType T;
        public readonly int Len;
        public readonly bool IsNullType, IsBool;
        public readonly string Name;       // declared name, e.g. "nvarchar(128)"

        TType(SqlType t, int len, string name, bool isNull = false, bool isBool = false)
        { T = t; Len = len; Name = name; IsNullType = isNull; IsBool = isBool; }

        public static readonly TType Null = new TType(SqlType.Int, 0, "int", isNull: true);
        public static readonly TType Bool = new TType(SqlType.Bit, 0, "bit", isBool: true);
        public static readonly TType Bit = Of(SqlType.Bit), TinyInt = Of(SqlType.TinyInt), SmallInt = Of(SqlType.SmallInt),
            Int = Of(SqlType.Int), BigInt = Of(SqlType.BigInt), Float = Of(SqlType.Float), Decimal = Of(SqlType.Decimal),
            DateTime = Of(SqlType.DateTime), DateTimeOffset = Of(SqlType.DateTimeOffset), Guid = Of(SqlType.UniqueIdentifier),
            Variant = Of(SqlType.SqlVariant), VarBinaryMax = Of(SqlType.VarBinary, -1), NVarCharMax = Of(SqlType.NVarChar, -1),
            SysName = Of(SqlType.NVarChar, 128);

        public static TType Of(SqlType t, int len = 0)
        {
            string n = t switch
            {
                SqlType.Bit => "bit", SqlType.TinyInt => "tinyint", SqlType.SmallInt => "smallint", SqlType.Int => "int",
                SqlType.BigInt => "bigint", SqlType.Float => "float", SqlType.Decimal => "decimal(38,18)", SqlType.DateTime => "datetime",
                SqlType.DateTimeOffset => "datetimeoffset", SqlType.UniqueIdentifier => "uniqueidentifier", SqlType.SqlVariant => "sql_variant",
                SqlType.NVarChar => "nvarchar", SqlType.VarChar => "varchar", SqlType.Char => "char", SqlType.NChar => "nchar",
                _ => "varbinary"
            };
            if (IsStringOrBinary(t)) n += "(" + (len < 0 ? "max" : len.ToString()) + ")";
            return new TType(t, len, n);
        }

        static bool IsStringOrBinary(SqlType t) => t == SqlType.NVarChar || t == SqlType.VarChar || t == SqlType.Char || t == SqlType.NChar || t == SqlType.VarBinary;
        public bool IsString => !IsNullType && !IsBool && (T == SqlType.NVarChar || T == SqlType.VarChar || T == SqlType.Char || T == SqlType.NChar);
        public bool IsUnicode => T == SqlType.NVarChar || T == SqlType.NChar;
        public bool IsNumber => !IsNullType && !IsBool && T <= SqlType.Decimal;
        public bool IsInteger => !IsNullType && !IsBool && T >= SqlType.Bit && T <= SqlType.BigInt;
        public bool IsDate => !IsNullType && (T == SqlType.DateTime || T == SqlType.DateTimeOffset);
        public override string ToString() => Name;
        /// <summary>The name as a SQLite column type ("max" is not a number there, so max length is written -1).</summary>
        public string Ddl => Name.Replace("(max)", "(-1)");

        /// <summary>Data type precedence (higher wins), from the T-SQL documentation.</summary>
        public int Precedence => IsNullType ? -1 : T switch
        {
            SqlType.SqlVariant => 30, SqlType.DateTimeOffset => 28, SqlType.DateTime => 27, SqlType.Float => 25, SqlType.Decimal => 23,
            SqlType.BigInt => 21, SqlType.Int => 20, SqlType.SmallInt => 19, SqlType.TinyInt => 18, SqlType.Bit => 17,
            SqlType.UniqueIdentifier => 13, SqlType.NVarChar => 12, SqlType.NChar => 11, SqlType.VarChar => 10, SqlType.Char => 9,
            _ => 5
        };

        /// <summary>The result type of combining two operands (CASE, COALESCE, UNION, arithmetic).</summary>
        public static TType Common(TType a, TType b)
        {
            if (a == null || a.IsNullType || a.IsBool) return b;
            if (b == null || b.IsNullType || b.IsBool) return a;
            if (a.IsString && b.IsString)
            {
                var t = a.Precedence >= b.Precedence ? a.T : b.T;
                if (a.IsUnicode || b.IsUnicode) t = (t == SqlType.Char || t == SqlType.NChar) ? SqlType.NChar : SqlType.NVarChar;
                int len = a.Len < 0 || b.Len < 0 ? -1 : Math.Max(a.Len, b.Len);
                return Of(t, len);
            }
            if (a.T == SqlType.VarBinary && b.T == SqlType.VarBinary) return Of(SqlType.VarBinary, a.Len < 0 || b.Len < 0 ? -1 : Math.Max(a.Len, b.Len));
            return a.Precedence >= b.Precedence ? a : b;
        }

        /// <summary>A type by its T-SQL name. In CAST/CONVERT a (n)(var)char without length is 30 long, elsewhere 1.</summary>
        public static TType Parse(string schema, string name, int? a, bool maxLen, bool castContext)
        {
            string n = name.ToLowerInvariant();
            if (schema != null && !schema.Equals("sys", StringComparison.OrdinalIgnoreCase))
            {
                if (schema.Equals("internal", StringComparison.OrdinalIgnoreCase) && (n == "adt_name" || n == "adt_sname")) return SysName;
                return null;
            }
            int def = castContext ? 30 : 1;
            int len = maxLen ? -1 : a ?? def;
            switch (n)
            {
                case "bit": return Bit;
                case "tinyint": return TinyInt;
                case "smallint": return SmallInt;
                case "int": return Int;
                // SQL Server reads integer as a synonym of int; here it gives bigint instead.
                case "integer": return BigInt;          // SQLite's rowid columns; T-SQL code never spells int this way here
                case "bigint": return BigInt;
                // real becomes the 8-byte float here, while in SQL Server real is a separate
                // 4-byte type (float(24)).
                case "float": case "real": return Float;
                // Every exact numeric becomes decimal(38,18), money and smallmoney included. SQL
                // Server keeps the declared precision and scale, and keeps money and smallmoney as
                // types of their own with four decimal places.
                case "decimal": case "numeric": case "money": case "smallmoney": return Decimal;
                // datetime2, smalldatetime, date and time all become datetime here. They therefore
                // lose the separate ranges, precisions and storage sizes that SQL Server gives
                // each of them.
                case "datetime": case "datetime2": case "smalldatetime": case "date": case "time": return DateTime;
                case "datetimeoffset": return DateTimeOffset;
                case "uniqueidentifier": return Guid;
                case "sql_variant": return Variant;
                case "sysname": return SysName;
                case "char": return Of(SqlType.Char, len);
                case "nchar": return Of(SqlType.NChar, len);
                case "varchar": return Of(SqlType.VarChar, len);
                case "nvarchar": return Of(SqlType.NVarChar, len);
                // text, ntext and xml do not survive as types of their own: text becomes
                // varchar(max), and ntext and xml become nvarchar(max). In SQL Server all three
                // are distinct types with their own rules.
                case "text": return Of(SqlType.VarChar, -1);
                case "ntext": case "xml": return NVarCharMax;
                // binary(n) becomes varbinary(n). SQL Server pads a binary(n) value with zero
                // bytes up to n, which this stub never does.
                case "binary": case "varbinary": return Of(SqlType.VarBinary, maxLen ? -1 : a ?? def);
                case "image": return VarBinaryMax;
                default: return null;
            }
        }

        /// <summary>Reads a type from SQLite's declared column type text (which this engine writes as T-SQL names).</summary>
        public static TType FromDecl(string decl)
        {
            if (string.IsNullOrWhiteSpace(decl)) return null;
            string d = decl.Trim();
            int p = d.IndexOf('(');
            string name = p < 0 ? d : d.Substring(0, p).Trim();
            int sp = name.IndexOf(' ');
            if (sp > 0) name = name.Substring(0, sp);
            int? a = null; bool max = false;
            if (p >= 0)
            {
                string inner = d.Substring(p + 1, Math.Max(0, d.IndexOf(')') - p - 1)).Split(',')[0].Trim();
                if (inner.Equals("max", StringComparison.OrdinalIgnoreCase)) max = true;
                else if (int.TryParse(inner, out int v)) { if (v < 0) max = true; else a = v; }
            }
            return Parse(null, name, a, max, false);
        }

        public static TType OfClr(object v) => v switch
        {
            null => Null, bool _ => Bit, byte _ => TinyInt, short _ => SmallInt, int _ => Int, long _ => BigInt, double _ => Float,
            float _ => Float, decimal _ => Decimal, System.DateTime _ => DateTime, System.DateTimeOffset _ => DateTimeOffset,
            System.Guid _ => Guid, byte[] _ => VarBinaryMax, _ => NVarCharMax
        };

        public static TType OfCode(long code) => code < 0 ? Null : code == 100 ? Bool : Of((SqlType)code, -1);
        public long Code => IsNullType ? -1 : IsBool ? 100 : (long)T;
    }

    /// <summary>Conversions between types by SQL Server's rules, and the form values take inside SQLite.</summary>
    static class Conv
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Encoding Latin1 = Encoding.Latin1;

        public static TsqlError Failed(object v, TType src, TType dst) =>
            new TsqlError(245, 16, 1, $"Conversion failed when converting the {SrcName(src, v)} value '{v}' to data type {BaseName(dst)}.");
        static string SrcName(TType src, object v) => src == null || src.IsNullType ? BaseName(TType.OfClr(v)) : BaseName(src);
        public static string BaseName(TType t) { int p = t.Name.IndexOf('('); return p < 0 ? t.Name : t.Name.Substring(0, p); }

        /// <summary>Converts a CLR value (of source type src) to the CLR representation of dst.</summary>
        public static object To(object v, TType src, TType dst, int style = 0)
        {
            if (v == null || v is DBNull) return null;
            if (dst == null || dst.IsNullType || dst.IsBool) return v;
            switch (dst.T)
            {
                case SqlType.SqlVariant: return v;
                case SqlType.Bit:
                    switch (v)
                    {
                        case bool b: return b;
                        case string s:
                            s = s.Trim();
                            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                            if (decimal.TryParse(s, NumberStyles.Float, Inv, out var dd)) return dd != 0;
                            throw Failed(v, src, dst);
                        case DateTime _: case DateTimeOffset _: case Guid _: case byte[] _: throw Failed(v, src, dst);
                        default: return System.Convert.ToDecimal(v, Inv) != 0;
                    }
                case SqlType.TinyInt: case SqlType.SmallInt: case SqlType.Int: case SqlType.BigInt:
                    {
                        decimal d;
                        switch (v)
                        {
                            case bool b: d = b ? 1 : 0; break;
                            case string s:
                                if (!long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, Inv, out long l))
                                    throw Failed(v, src, dst);
                                d = l; break;
                            case double f: d = (decimal)Math.Truncate(f); break;
                            case decimal m: d = Math.Truncate(m); break;
                            case DateTime dt: d = (decimal)(dt - new DateTime(1900, 1, 1)).TotalDays; break;
                            case DateTimeOffset _: case Guid _: throw new TsqlError(529, 16, 2, $"Explicit conversion from data type {SrcName(src, v)} to {BaseName(dst)} is not allowed.");
                            // The bytes are folded big-endian into a long, and the result is then
                            // range-checked below. So 0xFFFFFFFF cast to int raises the overflow
                            // error here, while SQL Server keeps the rightmost bytes of the target
                            // size and reinterprets them, giving -1.
                            case byte[] bytes: { long x = 0; foreach (var by in bytes) x = (x << 8) | by; d = x; break; }
                            default: d = System.Convert.ToDecimal(v, Inv); break;
                        }
                        try
                        {
                            switch (dst.T)
                            {
                                case SqlType.TinyInt: return checked((byte)d);
                                case SqlType.SmallInt: return checked((short)d);
                                case SqlType.Int: return checked((int)d);
                                default: return checked((long)d);
                            }
                        }
                        catch (OverflowException)
                        { throw new TsqlError(8115, 16, 2, $"Arithmetic overflow error converting expression to data type {BaseName(dst)}."); }
                    }
                case SqlType.Float:
                    switch (v)
                    {
                        case bool b: return b ? 1.0 : 0.0;
                        case string s:
                            if (double.TryParse(s.Trim(), NumberStyles.Float, Inv, out double f)) return f;
                            throw new TsqlError(8114, 16, 5, $"Error converting data type {SrcName(src, v)} to float.");
                        case DateTime dt: return (dt - new DateTime(1900, 1, 1)).TotalDays;
                        case DateTimeOffset _: case Guid _: case byte[] _: throw Failed(v, src, dst);
                        default: return System.Convert.ToDouble(v, Inv);
                    }
                case SqlType.Decimal:
                    switch (v)
                    {
                        case bool b: return b ? 1m : 0m;
                        case string s:
                            if (decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out decimal m)) return m;
                            throw new TsqlError(8114, 16, 5, $"Error converting data type {SrcName(src, v)} to numeric.");
                        case double f: return (decimal)f;
                        case DateTime _: case DateTimeOffset _: case Guid _: case byte[] _: throw Failed(v, src, dst);
                        default: return System.Convert.ToDecimal(v, Inv);
                    }
                case SqlType.DateTime:
                    switch (v)
                    {
                        case DateTime dt: return dt;
                        case DateTimeOffset o: return o.DateTime;
                        case string s: return ParseDate(s);
                        case int _: case long _: case short _: case byte _: case double _: case decimal _:
                            return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, Inv));
                        default: throw new TsqlError(529, 16, 2, $"Explicit conversion from data type {SrcName(src, v)} to datetime is not allowed.");
                    }
                case SqlType.DateTimeOffset:
                    switch (v)
                    {
                        case DateTimeOffset o: return o;
                        case DateTime dt: return new DateTimeOffset(System.DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), TimeSpan.Zero);
                        case string s:
                            if (DateTimeOffset.TryParse(s.Trim(), Inv, DateTimeStyles.AssumeUniversal, out var o2)) return o2;
                            throw new TsqlError(241, 16, 1, "Conversion failed when converting date and/or time from character string.");
                        default: throw new TsqlError(529, 16, 2, $"Explicit conversion from data type {SrcName(src, v)} to datetimeoffset is not allowed.");
                    }
                case SqlType.UniqueIdentifier:
                    switch (v)
                    {
                        case Guid g: return g;
                        case string s:
                            if (Guid.TryParse(s.Trim(), out var g2)) return g2;
                            throw new TsqlError(8169, 16, 2, "Conversion failed when converting from a character string to uniqueidentifier.");
                        case byte[] b when b.Length == 16: return new Guid(b);
                        default: throw new TsqlError(529, 16, 2, $"Explicit conversion from data type {SrcName(src, v)} to uniqueidentifier is not allowed.");
                    }
                case SqlType.VarBinary:
                    {
                        byte[] r;
                        switch (v)
                        {
                            case byte[] b: r = b; break;
                            case string s: r = src != null && src.IsString && !src.IsUnicode ? Latin1.GetBytes(s) : Encoding.Unicode.GetBytes(s); break;
                            case Guid g: r = g.ToByteArray(); break;
                            case bool b: r = new[] { (byte)(b ? 1 : 0) }; break;
                            case byte b: r = new[] { b }; break;
                            case short sh: r = BigEndian(sh, 2); break;
                            case int i: r = BigEndian(i, 4); break;
                            case long l: r = BigEndian(l, 8); break;
                            default: throw new TsqlError(529, 16, 2, $"Explicit conversion from data type {SrcName(src, v)} to varbinary is not allowed.");
                        }
                        if (dst.Len > 0 && r.Length > dst.Len) Array.Resize(ref r, dst.Len);
                        return r;
                    }
                default:
                    {
                        string s = ToText(v, src, dst, style);
                        if (dst.Len > 0 && s.Length > dst.Len) s = s.Substring(0, dst.Len);
                        if ((dst.T == SqlType.Char || dst.T == SqlType.NChar) && dst.Len > 0 && s.Length < dst.Len) s = s.PadRight(dst.Len);
                        return s;
                    }
            }
        }

        static byte[] BigEndian(long v, int n) { var b = new byte[n]; for (int i = n - 1; i >= 0; i--) { b[i] = (byte)v; v >>= 8; } return b; }

        static string ToText(object v, TType src, TType dst, int style)
        {
            switch (v)
            {
                case string s: return s;
                case bool b: return b ? "1" : "0";
                case double f: return FloatText(f);
                case decimal m: return m.ToString(Inv);
                case DateTime dt: return DateText(dt, style);
                case DateTimeOffset o:
                    return style == 0 || style == 121 || style == 120
                        ? o.ToString("yyyy-MM-dd HH:mm:ss.fffffff ", Inv) + (o.Offset < TimeSpan.Zero ? "-" : "+") + o.Offset.ToString("hh\\:mm", Inv)
                        : DateText(o.DateTime, style);
                case Guid g: return g.ToString("D").ToUpperInvariant();
                case byte[] bytes:
                    if (style == 1 || style == 2)
                    {
                        var sb = new StringBuilder(style == 1 ? "0x" : "");
                        foreach (var by in bytes) sb.Append(by.ToString("X2"));
                        return sb.ToString();
                    }
                    return dst != null && dst.IsUnicode ? Encoding.Unicode.GetString(bytes) : Latin1.GetString(bytes);
                case IFormattable fm: return fm.ToString(null, Inv);
                default: return v.ToString();
            }
        }

        /// <summary>float to character data, style 0: at most six significant digits, scientific when needed.</summary>
        static string FloatText(double f)
        {
            if (f == 0) return "0";
            double a = Math.Abs(f);
            if (a >= 1e-4 && a < 1e6)
            {
                string r = Math.Round(f, Math.Max(0, 5 - (int)Math.Floor(Math.Log10(a))), MidpointRounding.AwayFromZero).ToString("0.#####", Inv);
                return r;
            }
            string e = f.ToString("0.#####e+000", Inv);
            return e;
        }

        static readonly string[] Months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        public static string DateText(DateTime d, int style)
        {
            switch (style)
            {
                case 1: return d.ToString("MM/dd/yy", Inv);
                case 101: return d.ToString("MM/dd/yyyy", Inv);
                case 2: return d.ToString("yy.MM.dd", Inv);
                case 102: return d.ToString("yyyy.MM.dd", Inv);
                case 103: return d.ToString("dd/MM/yyyy", Inv);
                case 104: return d.ToString("dd.MM.yyyy", Inv);
                case 8: case 108: return d.ToString("HH:mm:ss", Inv);
                case 10: return d.ToString("MM-dd-yy", Inv);
                case 110: return d.ToString("MM-dd-yyyy", Inv);
                case 11: return d.ToString("yy/MM/dd", Inv);
                case 111: return d.ToString("yyyy/MM/dd", Inv);
                case 12: return d.ToString("yyMMdd", Inv);
                case 112: return d.ToString("yyyyMMdd", Inv);
                case 20: case 120: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                case 21: case 121: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
                case 23: return d.ToString("yyyy-MM-dd", Inv);
                case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
                case 127: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv) + "Z";
                // Any style not listed above, such as 3, 5, 105 or 113, falls back to the style
                // 100 form, for example "Jan  1 2020 12:00AM". SQL Server gives each of those
                // styles its own layout.
                default:
                    {
                        int h = d.Hour % 12; if (h == 0) h = 12;
                        return $"{Months[d.Month - 1]} {d.Day,2} {d.Year} {h,2}:{d.Minute:00}{(d.Hour < 12 ? "AM" : "PM")}";
                    }
            }
        }

        static readonly string[] DateFormats = {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFF", "yyyy.MM.dd", "HH:mm:ss" };

        public static DateTime ParseDate(string s)
        {
            s = s.Trim();
            // Parsing uses the invariant culture, with these fixed formats tried first. SQL
            // Server's SET DATEFORMAT and SET LANGUAGE settings, which decide there how an
            // ambiguous string like 01/02/2020 is read, play no part here.
            if (System.DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out var d)) return d;
            if (System.DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            throw new TsqlError(241, 16, 1, "Conversion failed when converting date and/or time from character string.");
        }

        // ---- how values live inside SQLite ----

        const byte VariantMark = 0xA5;

        /// <summary>CLR value of type t → SQLite value (long, double, string, byte[] or null).</summary>
        public static object ToStore(object v, TType t)
        {
            if (v == null || v is DBNull) return null;
            if (t != null && t.T == SqlType.SqlVariant && !t.IsNullType && !t.IsBool) return EncodeVariant(v);
            return Plain(v);
        }

        static object Plain(object v) => v switch
        {
            bool b => b ? 1L : 0L,
            byte b => (long)b, short s => (long)s, int i => (long)i, long l => l,
            float f => (double)f, double d => d, decimal m => (double)m,
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
            DateTimeOffset o => ToText(o, null, null, 0),
            Guid g => g.ToString("D").ToUpperInvariant(),
            string s => s, byte[] b => b,
            _ => v.ToString()
        };

        /// <summary>SQLite value → CLR value of type t (null t: by the value's own storage class).</summary>
        public static object FromStore(object s, TType t)
        {
            if (s == null || s is DBNull) return null;
            if (s is byte[] b && IsVariant(b) && (t == null || t.T != SqlType.VarBinary || t.IsNullType))
            {
                object inner = DecodeVariant(b);
                return t == null || t.IsNullType || t.IsBool || t.T == SqlType.SqlVariant ? inner : To(inner, TType.OfClr(inner), t);
            }
            if (t == null || t.IsNullType || t.IsBool || t.T == SqlType.SqlVariant)
                return s is long l ? (l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l) : s;
            TType src = s is long ? TType.BigInt : s is double ? TType.Float : s is string ? TType.NVarCharMax : TType.VarBinaryMax;
            return To(s, src, t);
        }

        public static bool IsVariant(byte[] b) => b.Length >= 2 && b[0] == VariantMark && b[1] < 20;

        public static byte[] EncodeVariant(object v)
        {
            if (v is byte[] raw && IsVariant(raw)) return raw;
            TType t = TType.OfClr(v);
            byte[] payload = v switch
            {
                bool b => new[] { (byte)(b ? 1 : 0) },
                byte by => new[] { by },
                short sh => BitConverter.GetBytes((long)sh),
                int i => BitConverter.GetBytes((long)i),
                long l => BitConverter.GetBytes(l),
                float f => BitConverter.GetBytes((double)f),
                double d => BitConverter.GetBytes(d),
                decimal m => Encoding.UTF8.GetBytes(m.ToString(Inv)),
                DateTime dt => BitConverter.GetBytes(dt.Ticks),
                DateTimeOffset o => Concat(BitConverter.GetBytes(o.Ticks), BitConverter.GetBytes((long)o.Offset.TotalMinutes)),
                Guid g => g.ToByteArray(),
                byte[] bytes => bytes,
                _ => Encoding.UTF8.GetBytes(v.ToString())
            };
            var r = new byte[payload.Length + 2];
            r[0] = VariantMark; r[1] = (byte)t.T;
            Buffer.BlockCopy(payload, 0, r, 2, payload.Length);
            return r;
        }

        static byte[] Concat(byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }

        public static object DecodeVariant(byte[] b)
        {
            var t = (SqlType)b[1];
            var p = new byte[b.Length - 2];
            Buffer.BlockCopy(b, 2, p, 0, p.Length);
            switch (t)
            {
                case SqlType.Bit: return p[0] != 0;
                case SqlType.TinyInt: return p[0];
                case SqlType.SmallInt: return (short)BitConverter.ToInt64(p, 0);
                case SqlType.Int: return (int)BitConverter.ToInt64(p, 0);
                case SqlType.BigInt: return BitConverter.ToInt64(p, 0);
                case SqlType.Float: return BitConverter.ToDouble(p, 0);
                case SqlType.Decimal: return decimal.Parse(Encoding.UTF8.GetString(p), Inv);
                case SqlType.DateTime: return new DateTime(BitConverter.ToInt64(p, 0));
                case SqlType.DateTimeOffset: return new DateTimeOffset(BitConverter.ToInt64(p, 0), TimeSpan.FromMinutes(BitConverter.ToInt64(p, 8)));
                case SqlType.UniqueIdentifier: return new Guid(p);
                case SqlType.VarBinary: return p;
                default: return Encoding.UTF8.GetString(p);
            }
        }

        /// <summary>DATALENGTH: bytes of the value as SQL Server stores it (two per character for Unicode types).</summary>
        public static object DataLength(object v, TType t)
        {
            if (v == null) return null;
            switch (v)
            {
                case string s: return t != null && t.IsString && !t.IsUnicode ? s.Length : s.Length * 2;
                case byte[] b: return b.Length;
                case bool _: case byte _: return 1;
                case short _: return 2;
                case int _: return 4;
                case long _: case double _: case DateTime _: return 8;
                case decimal _: return 17;
                case DateTimeOffset _: return 10;
                case Guid _: return 16;
                default: return v.ToString().Length;
            }
        }
    }
}

// Part of the SQL Server stand-in: T-SQL built-in functions registered into SQLite (CONVERT, SUBSTRING, CHARINDEX, DATALENGTH, …).
using System;
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Data.Sqlite;
using SqlServerStandIn.Catalog;

namespace SqlServerStandIn.Sql
{
    static class Functions
    {
        static readonly ConcurrentDictionary<string, TType> TypeCache = new ConcurrentDictionary<string, TType>(StringComparer.OrdinalIgnoreCase);

        static object N(object v) => v is DBNull ? null : v;
        static long L(object v) => v is long l ? l : v is double d ? (long)d : Convert.ToInt64(Conv.To(v, TType.NVarCharMax, TType.BigInt));
        static string S(object v) => v == null ? null : v is string s ? s : (string)Conv.To(Conv.FromStore(v, null), null, TType.NVarCharMax);

        // An error raised inside a function reaches SQLite only as text; the session keeps the SQL Server error.
        static object Guard(SessionState st, Func<object> f)
        {
            try { return f(); }
            catch (TsqlError e) { if (st != null) st.PendingError = e; throw; }
        }
        static void F0(SqliteConnection c, SessionState st, string n, Func<object> f, bool det) => c.CreateFunction<object>(n, () => Guard(st, f), det);
        static void F1(SqliteConnection c, SessionState st, string n, Func<object, object> f, bool det = true) =>
            c.CreateFunction<object, object>(n, a => Guard(st, () => f(N(a))), det);
        static void F2(SqliteConnection c, SessionState st, string n, Func<object, object, object> f, bool det = true) =>
            c.CreateFunction<object, object, object>(n, (a, b) => Guard(st, () => f(N(a), N(b))), det);
        static void F3(SqliteConnection c, SessionState st, string n, Func<object, object, object, object> f, bool det = true) =>
            c.CreateFunction<object, object, object, object>(n, (a, b, x) => Guard(st, () => f(N(a), N(b), N(x))), det);
        static void F4(SqliteConnection c, SessionState st, string n, Func<object, object, object, object, object> f, bool det = true) =>
            c.CreateFunction<object, object, object, object, object>(n, (a, b, x, y) => Guard(st, () => f(N(a), N(b), N(x), N(y))), det);

        /// <summary>Functions that need no session (also used where a database file is first created).</summary>
        public static void RegisterStatic(SqliteConnection c) => Register(c, null);

        /// <summary>All functions; those reading the session (server name, open keys) only when st is given.</summary>
        public static void Register(SqliteConnection c, SessionState st)
        {
            F4(c, st, "t_cv", (v, src, dst, style) =>
            {
                if (v == null) return null;
                var s = TType.OfCode((long)src);
                var d = TypeCache.GetOrAdd((string)dst, TType.FromDecl);
                return Conv.ToStore(Conv.To(Conv.FromStore(v, s), s, d, (int)(long)style), d);
            });
            F3(c, st, "t_substring", (v, start, len) =>
            {
                if (v == null || start == null || len == null) return null;
                long b0 = L(start), ln = L(len);
                if (ln < 0) throw new TsqlError(537, 16, 3, "Invalid length parameter passed to the LEFT or SUBSTRING function.", true);
                long from = Math.Max(b0, 1), to = b0 + ln - 1;
                if (v is byte[] b)
                {
                    to = Math.Min(to, b.Length);
                    if (to < from) return Array.Empty<byte>();
                    var r = new byte[to - from + 1];
                    Array.Copy(b, from - 1, r, 0, r.Length);
                    return r;
                }
                string s = S(v);
                to = Math.Min(to, s.Length);
                return to < from ? "" : s.Substring((int)from - 1, (int)(to - from + 1));
            });
            F3(c, st, "t_charindex", (find, v, start) =>
            {
                if (find == null || v == null) return null;
                string f = S(find), s = S(v);
                long b0 = start == null ? 1 : Math.Max(1, L(start));
                if (f.Length == 0 || b0 > s.Length) return 0L;
                return (long)(s.IndexOf(f, (int)b0 - 1, StringComparison.OrdinalIgnoreCase) + 1);
            });
            F1(c, st, "t_reverse", v =>
            {
                if (v == null) return null;
                var a = S(v).ToCharArray();
                Array.Reverse(a);
                return new string(a);
            });
            F3(c, st, "t_replace", (v, a, b) =>
            {
                if (v == null || a == null || b == null) return null;
                string s = S(v), f = S(a), r = S(b);
                if (f.Length == 0) return s;
                var sb = new StringBuilder();
                int i = 0;
                while (true)
                {
                    int k = s.IndexOf(f, i, StringComparison.OrdinalIgnoreCase);
                    if (k < 0) { sb.Append(s, i, s.Length - i); break; }
                    sb.Append(s, i, k - i).Append(r);
                    i = k + f.Length;
                }
                return sb.ToString();
            });
            F2(c, st, "t_datalength", (v, code) =>
            {
                if (v == null) return null;
                var t = TType.OfCode((long)code);
                return Convert.ToInt64(Conv.DataLength(Conv.FromStore(v, t), t));
            });
            F1(c, st, "t_len", v => v == null ? null : (object)(long)S(v).TrimEnd(' ').Length);
            F0(c, st, "t_getdate", () => Conv.ToStore(DateTime.Now, TType.DateTime), false);
            F0(c, st, "t_getutcdate", () => Conv.ToStore(DateTime.UtcNow, TType.DateTime), false);
            F0(c, st, "t_sysdto", () => Conv.ToStore(DateTimeOffset.Now, TType.DateTimeOffset), false);
            F0(c, st, "t_newid", () => Conv.ToStore(Guid.NewGuid(), TType.Guid), false);
            F4(c, st, "t_dateadd", (part, n, d, code) =>
            {
                if (n == null || d == null) return null;
                var t = TType.OfCode((long)code);
                var dt = t.IsDate ? t : TType.DateTime;
                var v = Conv.To(Conv.FromStore(d, t), t, dt);
                long k = L(n);
                // Microsecond and nanosecond parts end in error 155 here, though SQL Server's
                // DATEADD accepts them.
                Func<DateTime, DateTime> add = ((string)part).ToLowerInvariant() switch
                {
                    "year" or "yy" or "yyyy" => x => x.AddYears((int)k),
                    "quarter" or "qq" or "q" => x => x.AddMonths((int)k * 3),
                    "month" or "mm" or "m" => x => x.AddMonths((int)k),
                    "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" or "w" => x => x.AddDays(k),
                    "week" or "wk" or "ww" => x => x.AddDays(7 * k),
                    "hour" or "hh" => x => x.AddHours(k),
                    "minute" or "mi" or "n" => x => x.AddMinutes(k),
                    "second" or "ss" or "s" => x => x.AddSeconds(k),
                    "millisecond" or "ms" => x => x.AddMilliseconds(k),
                    _ => throw new TsqlError(155, 15, 1, $"'{part}' is not a recognized dateadd option.", true)
                };
                object r = v is DateTimeOffset o ? new DateTimeOffset(add(o.DateTime), o.Offset) : (object)add((DateTime)v);
                return Conv.ToStore(r, dt);
            });
            F2(c, st, "t_div", (a, b) =>
            {
                if (a == null || b == null) return null;
                if (b is long lb && lb == 0 || b is double db && db == 0) throw new TsqlError(8134, 16, 1, "Divide by zero error encountered.", true);
                if (a is long la && b is long lb2) return la / lb2;
                // Any pair other than two integers is divided as double here, where SQL Server
                // keeps decimal operands exact with a derived precision and scale.
                return Convert.ToDouble(a) / Convert.ToDouble(b);
            });
            F2(c, st, "t_binconcat", (a, b) =>
            {
                if (a == null || b == null) return null;
                var x = (byte[])a; var y = (byte[])b;
                var r = new byte[x.Length + y.Length];
                x.CopyTo(r, 0); y.CopyTo(r, x.Length);
                return r;
            });
            F2(c, st, "t_valbytype", (v, type) =>
            {
                if (!(v is byte[] b) || !Conv.IsVariant(b)) return null;
                object clr = Conv.DecodeVariant(b);
                var bt = SsisTypes.Base(type as string);
                return Conv.EncodeVariant(bt == null ? clr : Conv.To(clr, TType.OfClr(clr), bt.Value.Type));
            });
            if (st == null) return;
            F1(c, st, "t_serverproperty", name =>
            {
                // Edition, level, collation and the 0 flags are fixed answers here, where SQL
                // Server reports the instance's real settings; an unknown name gives NULL in both.
                object v = (name as string)?.ToLowerInvariant() switch
                {
                    "edition" => "Developer Edition (64-bit)",
                    "engineedition" => 3,
                    "productversion" => SsisdbSchema.ProductVersion,
                    "productmajorversion" => SsisdbSchema.ProductVersion.Split('.')[0],
                    "productlevel" => "RTM",
                    "servername" => st.ServerName,
                    "machinename" => Environment.MachineName,
                    "collation" => "SQL_Latin1_General_CP1_CI_AS",
                    "isintegratedsecurityonly" => 0,
                    "isclustered" => 0,
                    "ishadrenabled" => 0,
                    _ => null
                };
                return v == null ? null : Conv.EncodeVariant(v);
            }, false);
            F1(c, st, "t_decrypt", v =>
            {
                if (!(v is byte[] b)) return null;
                var (key, payload) = SsisProcedures.Unprotect(b);
                return key != null && st.OpenKeys.Contains(key) ? payload : null;
            }, false);
        }
    }
}

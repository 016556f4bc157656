// Stand-in for SQL Server for the Valbeto Reporting ETL's runs and tests. It is NOT SQL Server and runs no SQL.
// This file: the TDS 7.4 (MS-TDS) type model, the value codecs and the little-endian byte reader/writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>TDS data type codes (MS-TDS 2.2.5.4).</summary>
    internal static class T
    {
        public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B,
            Money = 0x3C, DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F,
            Guid = 0x24, IntN = 0x26, Decimal = 0x37, Numeric = 0x3F, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C,
            FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
            Image = 0x22, Text = 0x23, NText = 0x63, Variant = 0x62,
            BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
            Udt = 0xF0, Xml = 0xF1, Tvp = 0xF3;
    }

    /// <summary>A TYPE_INFO: the wire type plus its length / precision / scale / collation.</summary>
    internal sealed class TypeInfo
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS (LCID 0x0409, sort id 52, code page 1252).</summary>
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public byte Type;
        public int Len;            // byte length; 0xFFFF for the (max) types sent as PLP
        public byte Prec, Scale;
        public byte[] Collation;
        public byte[] Raw;         // the TYPE_INFO bytes exactly as the client sent them (echoed in RETURNVALUE)

        public static int FixedLen(byte t)
        {
            switch (t)
            {
                case T.Null: return 0;
                case T.Int1: case T.Bit: return 1;
                case T.Int2: return 2;
                case T.Int4: case T.DateTim4: case T.Flt4: case T.Money4: return 4;
                case T.Money: case T.DateTime: case T.Flt8: case T.Int8: return 8;
                default: return -1;
            }
        }

        public bool IsFixed => FixedLen(Type) >= 0;
        public bool IsByteLen => Type == T.Guid || Type == T.IntN || Type == T.Decimal || Type == T.Numeric || Type == T.BitN
            || Type == T.DecimalN || Type == T.NumericN || Type == T.FltN || Type == T.MoneyN || Type == T.DateTimN
            || Type == T.DateN || Type == T.TimeN || Type == T.DateTime2N || Type == T.DateTimeOffsetN;
        public bool IsUShortLen => Type == T.BigVarBinary || Type == T.BigVarChar || Type == T.BigBinary || Type == T.BigChar
            || Type == T.NVarChar || Type == T.NChar;
        public bool IsLongLen => Type == T.Image || Type == T.Text || Type == T.NText;
        public bool IsPlp => (IsUShortLen && Len == 0xFFFF) || Type == T.Xml;
        public bool IsAnsi => Type == T.BigVarChar || Type == T.BigChar || Type == T.Text;
        public bool IsUnicode => Type == T.NVarChar || Type == T.NChar || Type == T.NText || Type == T.Xml;
        public bool IsScaled => Type == T.TimeN || Type == T.DateTime2N || Type == T.DateTimeOffsetN;
        public bool IsDecimal => Type == T.DecimalN || Type == T.NumericN || Type == T.Decimal || Type == T.Numeric;

        static readonly Regex SqlTypeRegex = new Regex(@"^\s*(\w+)\s*(?:\(\s*(max|\d+)\s*(?:,\s*(\d+)\s*)?\))?\s*$", RegexOptions.IgnoreCase);

        /// <summary>Builds the (nullable) wire type for a SQL type name as written in the rules file, e.g. "nvarchar(256)".</summary>
        public static TypeInfo FromSql(string sql)
        {
            Match m = SqlTypeRegex.Match(sql ?? "");
            if (!m.Success) throw new FormatException("unknown SQL type '" + sql + "'");
            string a = m.Groups[2].Value.ToLowerInvariant(), b = m.Groups[3].Value;
            bool max = a == "max";
            int n = a.Length == 0 || max ? -1 : int.Parse(a, CultureInfo.InvariantCulture);
            // A scale written above 7 for time, datetime2 or datetimeoffset is cut to 7 in this
            // stub, where SQL Server rejects it.
            int scale = n < 0 ? 7 : Math.Min(n, 7);
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "int": return new TypeInfo { Type = T.IntN, Len = 4 };
                case "bigint": return new TypeInfo { Type = T.IntN, Len = 8 };
                case "smallint": return new TypeInfo { Type = T.IntN, Len = 2 };
                case "tinyint": return new TypeInfo { Type = T.IntN, Len = 1 };
                case "bit": return new TypeInfo { Type = T.BitN, Len = 1 };
                // The number written after float is ignored, so every float is 8 bytes here,
                // unlike SQL Server, where float(1) to float(24) is a 4-byte real.
                case "float": return new TypeInfo { Type = T.FltN, Len = 8 };
                case "real": return new TypeInfo { Type = T.FltN, Len = 4 };
                case "money": return new TypeInfo { Type = T.MoneyN, Len = 8 };
                case "smallmoney": return new TypeInfo { Type = T.MoneyN, Len = 4 };
                case "uniqueidentifier": return new TypeInfo { Type = T.Guid, Len = 16 };
                case "datetime": return new TypeInfo { Type = T.DateTimN, Len = 8 };
                case "smalldatetime": return new TypeInfo { Type = T.DateTimN, Len = 4 };
                case "date": return new TypeInfo { Type = T.DateN, Len = 3 };
                case "time": return new TypeInfo { Type = T.TimeN, Scale = (byte)scale };
                case "datetime2": return new TypeInfo { Type = T.DateTime2N, Scale = (byte)scale };
                case "datetimeoffset": return new TypeInfo { Type = T.DateTimeOffsetN, Scale = (byte)scale };
                // Length 17 whatever the precision, as SQL Server does: SqlBulkCopy writes 17 value bytes after a length byte taken from here.
                case "decimal":
                case "numeric":
                    // Precision is clamped to 1..38 and the scale is taken as written, even above
                    // the precision; SQL Server instead rejects a precision outside 1..38 or a
                    // scale larger than the precision.
                    int p = n < 0 ? 18 : Math.Clamp(n, 1, 38);
                    return new TypeInfo { Type = T.DecimalN, Prec = (byte)p, Scale = (byte)(b.Length == 0 ? 0 : int.Parse(b, CultureInfo.InvariantCulture)), Len = 17 };
                // A length above 4000 silently becomes nvarchar(max) here; SQL Server rejects
                // nvarchar(n) for n over 4000, and likewise varchar and varbinary over 8000 below.
                case "nvarchar": return Var(T.NVarChar, max || n > 4000 ? 0xFFFF : 2 * (n < 0 ? 4000 : n));
                // A length above 4000 (8000 for char and binary) is clamped in this stub, whereas
                // SQL Server refuses such a declaration.
                case "nchar": return Var(T.NChar, 2 * (n < 0 ? 1 : Math.Min(n, 4000)));
                case "varchar": return Var(T.BigVarChar, max || n > 8000 ? 0xFFFF : (n < 0 ? 8000 : n));
                case "char": return Var(T.BigChar, n < 0 ? 1 : Math.Min(n, 8000));
                case "varbinary": return Var(T.BigVarBinary, max || n > 8000 ? 0xFFFF : (n < 0 ? 8000 : n));
                case "binary": return Var(T.BigBinary, n < 0 ? 1 : Math.Min(n, 8000));
                default: throw new FormatException("unsupported SQL type '" + sql + "'");
            }
        }

        static TypeInfo Var(byte type, int len)
        {
            var t = new TypeInfo { Type = type, Len = len };
            if (t.IsAnsi || t.IsUnicode) t.Collation = DefaultCollation;
            return t;
        }
    }

    /// <summary>A column of a result set, of a bulk load, of a table-valued parameter or of a rules-file table.</summary>
    internal sealed class Column
    {
        public string Name;
        public TypeInfo Type;
        public int Flags;
    }

    /// <summary>A decoded table-valued parameter.</summary>
    internal sealed class TvpValue
    {
        public string TypeName;
        public readonly List<Column> Columns = new List<Column>();
        public readonly List<object[]> Rows = new List<object[]>();
    }

    /// <summary>Encodes and decodes values (MS-TDS 2.2.5.5) and converts rules-file JSON values.</summary>
    internal static class Codec
    {
        // Code page 1252 differs from Latin-1 only in 0x80..0x9F; the in-box .NET has no 1252 encoding.
        const string Cp1252High = "\u20AC\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u017D\u008F"
                                + "\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u017E\u0178";
        static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The collation sent with a column is never consulted: every ANSI value is read and
        /// written as code page 1252, whereas SQL Server uses the code page of the column's
        /// collation.
        /// </summary>
        public static string DecodeAnsi(byte[] b)
        {
            var c = new char[b.Length];
            for (int i = 0; i < b.Length; i++) c[i] = b[i] >= 0x80 && b[i] < 0xA0 ? Cp1252High[b[i] - 0x80] : (char)b[i];
            return new string(c);
        }

        public static byte[] EncodeAnsi(string s)
        {
            var b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < 0x80 || (c >= 0xA0 && c <= 0xFF)) { b[i] = (byte)c; continue; }
                int k = Cp1252High.IndexOf(c);
                b[i] = (byte)(k < 0 ? '?' : 0x80 + k);
            }
            return b;
        }

        static long Pow10(int n) { long r = 1; while (n-- > 0) r *= 10; return r; }
        static int TimeLen(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

        static long LE(byte[] d, int at, int n)
        {
            long v = 0;
            for (int i = n - 1; i >= 0; i--) v = (v << 8) | d[at + i];
            return v;
        }

        static byte[] LEBytes(long v, int n)
        {
            var b = new byte[n];
            for (int i = 0; i < n; i++) b[i] = (byte)(v >> (8 * i));
            return b;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var ms = new MemoryStream();
            foreach (var p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        /// <summary>Decodes the bytes of a non-NULL value.</summary>
        public static object Decode(TypeInfo t, byte[] d)
        {
            switch (t.Type)
            {
                case T.Int1: return (long)d[0];
                case T.Int2: case T.Int4: case T.Int8: case T.IntN:
                    return d.Length == 1 ? d[0] : d.Length == 2 ? BitConverter.ToInt16(d, 0) : d.Length == 4 ? BitConverter.ToInt32(d, 0) : BitConverter.ToInt64(d, 0);
                case T.Bit: case T.BitN: return d[0] != 0;
                case T.Flt4: case T.Flt8: case T.FltN: return d.Length == 4 ? (double)BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                case T.Money: case T.Money4: case T.MoneyN:
                    return (d.Length == 4 ? BitConverter.ToInt32(d, 0) : ((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4)) / 10000m;
                case T.DateTime: case T.DateTim4: case T.DateTimN:
                    if (d.Length == 4) return Epoch1900.AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2));
                    // 1/300 s units, rounded to the millisecond as SqlClient (SqlDateTime) does: .123 stays .123
                    return Epoch1900.AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) * 10 / 3.0));
                case T.Guid: return new Guid(d);
                case T.Decimal: case T.Numeric: case T.DecimalN: case T.NumericN:
                    {
                        var mag = new BigInteger(d.AsSpan(1), isUnsigned: true);
                        if (d[0] == 0) mag = -mag;
                        decimal r = (decimal)mag;
                        for (int i = 0; i < t.Scale; i++) r /= 10;
                        return r;
                    }
                case T.DateN: return new DateTime(LE(d, 0, 3) * TimeSpan.TicksPerDay);
                case T.TimeN: return new TimeSpan(LE(d, 0, d.Length) * Pow10(7 - t.Scale));
                case T.DateTime2N:
                    return new DateTime(LE(d, d.Length - 3, 3) * TimeSpan.TicksPerDay + LE(d, 0, d.Length - 3) * Pow10(7 - t.Scale));
                case T.DateTimeOffsetN:
                    {
                        int tl = d.Length - 5;
                        long utc = LE(d, tl, 3) * TimeSpan.TicksPerDay + LE(d, 0, tl) * Pow10(7 - t.Scale);
                        short off = BitConverter.ToInt16(d, d.Length - 2);
                        return new DateTimeOffset(utc + off * TimeSpan.TicksPerMinute, TimeSpan.FromMinutes(off));
                    }
                default:
                    if (t.IsAnsi) return DecodeAnsi(d);
                    if (t.IsUnicode) return Encoding.Unicode.GetString(d);
                    return d; // binary, image, sql_variant (raw)
            }
        }

        /// <summary>Encodes a non-NULL value (from the rules file or decoded) as the bytes of type t.</summary>
        public static byte[] Encode(TypeInfo t, object v)
        {
            switch (t.Type)
            {
                case T.Int1: case T.Int2: case T.Int4: case T.Int8: case T.IntN:
                    return LEBytes(ToLong(v), t.Type == T.IntN ? t.Len : TypeInfo.FixedLen(t.Type));
                case T.Bit: case T.BitN: return new[] { (byte)(ToBool(v) ? 1 : 0) };
                case T.Flt4: case T.Flt8: case T.FltN:
                    return t.Len == 4 || t.Type == T.Flt4 ? BitConverter.GetBytes((float)ToDouble(v)) : BitConverter.GetBytes(ToDouble(v));
                case T.Money: case T.Money4: case T.MoneyN:
                    {
                        long x = (long)Math.Round(ToDecimal(v) * 10000m);
                        if (t.Len == 4 || t.Type == T.Money4) return LEBytes(x, 4);
                        return Concat(LEBytes(x >> 32, 4), LEBytes(x & 0xFFFFFFFFL, 4));
                    }
                case T.DateTime: case T.DateTim4: case T.DateTimN:
                    {
                        DateTime dt = ToDateTime(v);
                        if (t.Len == 4 || t.Type == T.DateTim4)
                        {
                            var r = new DateTime(dt.Ticks - dt.Ticks % TimeSpan.TicksPerMinute).AddMinutes(dt.Second >= 30 ? 1 : 0);
                            return Concat(LEBytes((r.Date - Epoch1900).Days, 2), LEBytes((long)r.TimeOfDay.TotalMinutes, 2));
                        }
                        long days = (long)Math.Floor((dt.Date - Epoch1900).TotalDays);
                        long t300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / 10000000.0);
                        if (t300 >= 25920000) { days++; t300 = 0; }
                        return Concat(LEBytes(days, 4), LEBytes(t300, 4));
                    }
                case T.Guid: return ToGuid(v).ToByteArray();
                case T.Decimal: case T.Numeric: case T.DecimalN: case T.NumericN:
                    {
                        decimal r = Math.Round(ToDecimal(v), Math.Min((int)t.Scale, 28));
                        int[] bits = decimal.GetBits(r);
                        var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                        int e = (bits[3] >> 16) & 0xFF;
                        mag *= BigInteger.Pow(10, t.Scale - e);
                        int len = t.Len > 0 ? t.Len : 17;
                        var body = new byte[len];
                        body[0] = (byte)(r < 0 ? 0 : 1);
                        byte[] m = mag.ToByteArray(isUnsigned: true);
                        Array.Copy(m, 0, body, 1, Math.Min(m.Length, len - 1));
                        return body;
                    }
                case T.DateN: return LEBytes(ToDateTime(v).Ticks / TimeSpan.TicksPerDay, 3);
                case T.TimeN:
                    {
                        TimeSpan ts = v is TimeSpan s ? s : v is string str ? TimeSpan.Parse(str, Inv) : ToDateTime(v).TimeOfDay;
                        return LEBytes(ts.Ticks / Pow10(7 - t.Scale), TimeLen(t.Scale));
                    }
                case T.DateTime2N:
                    {
                        DateTime dt = ToDateTime(v);
                        return Concat(LEBytes(dt.TimeOfDay.Ticks / Pow10(7 - t.Scale), TimeLen(t.Scale)), LEBytes(dt.Ticks / TimeSpan.TicksPerDay, 3));
                    }
                case T.DateTimeOffsetN:
                    {
                        DateTimeOffset o = v is DateTimeOffset x ? x : v is string str
                            ? DateTimeOffset.Parse(str, Inv, DateTimeStyles.AssumeUniversal) : new DateTimeOffset(DateTime.SpecifyKind(ToDateTime(v), DateTimeKind.Utc));
                        DateTime u = o.UtcDateTime;
                        return Concat(LEBytes(u.TimeOfDay.Ticks / Pow10(7 - t.Scale), TimeLen(t.Scale)), LEBytes(u.Ticks / TimeSpan.TicksPerDay, 3),
                            LEBytes((long)o.Offset.TotalMinutes, 2));
                    }
                default:
                    if (t.IsAnsi) return EncodeAnsi(ToStr(v));
                    if (t.IsUnicode) return Encoding.Unicode.GetBytes(ToStr(v));
                    if (t.Type == T.BigVarBinary || t.Type == T.BigBinary || t.Type == T.Image)
                    {
                        byte[] b = ToBytes(v, t.Len == 0xFFFF ? 8 : t.Len);
                        if (t.Type == T.BigBinary && b.Length < t.Len) Array.Resize(ref b, t.Len);
                        return b;
                    }
                    throw new NotSupportedException("cannot send values of TDS type 0x" + t.Type.ToString("X2"));
            }
        }

        public static long ToLong(object v)
        {
            if (v is long l) return l;
            if (v is bool b) return b ? 1 : 0;
            if (v is string s) return long.Parse(s.Trim(), NumberStyles.Integer, Inv);
            return Convert.ToInt64(v, Inv);
        }

        public static bool ToBool(object v)
        {
            if (v is bool b) return b;
            if (v is string s) return s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            return ToDecimal(v) != 0;
        }

        public static double ToDouble(object v) => v is bool b ? (b ? 1 : 0) : Convert.ToDouble(v, Inv);
        public static decimal ToDecimal(object v) => v is bool b ? (b ? 1 : 0) : v is double d ? (decimal)d : Convert.ToDecimal(v, Inv);

        public static DateTime ToDateTime(object v)
        {
            if (v is DateTime dt) return dt;
            if (v is DateTimeOffset o) return o.DateTime;
            if (v is string s) return DateTime.Parse(s, Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            throw new FormatException("not a date/time: " + v);
        }

        public static Guid ToGuid(object v) => v is Guid g ? g : v is byte[] b ? new Guid(b) : Guid.Parse(ToStr(v));

        /// <summary>"0x..." hex strings, byte arrays, or integers (big-endian in `size` bytes, as a rowversion).</summary>
        public static byte[] ToBytes(object v, int size)
        {
            if (v is byte[] b) return b;
            if (v is string s)
            {
                if (!s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Encoding.UTF8.GetBytes(s);
                string hex = s.Substring(2);
                return Convert.FromHexString(hex.Length % 2 == 1 ? "0" + hex : hex);
            }
            long x = ToLong(v);
            var r = new byte[Math.Clamp(size, 1, 8)];
            for (int i = 0; i < r.Length; i++) r[r.Length - 1 - i] = (byte)(x >> (8 * i));
            return r;
        }

        public static string ToStr(object v)
        {
            if (v is string s) return s;
            if (v is bool b) return b ? "1" : "0";
            if (v is DateTime || v is byte[] || v is Guid || v is DateTimeOffset) return Format(v);
            return Convert.ToString(v, Inv);
        }

        /// <summary>How a value is written in the journal.</summary>
        public static string Format(object v)
        {
            switch (v)
            {
                case null: return "NULL";
                case string s: return "'" + s + "'";
                case bool b: return b ? "1" : "0";
                case byte[] bytes: return "0x" + Convert.ToHexString(bytes);
                case DateTime dt: return dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);
                case DateTimeOffset o: return o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv);
                case Guid g: return g.ToString("D");
                case IFormattable f: return f.ToString(null, Inv);
                default: return v.ToString();
            }
        }
    }

    /// <summary>Builds a token stream (little-endian, as TDS wants everything but packet headers).</summary>
    internal sealed class TdsWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        public int Length => (int)ms.Length;
        public byte[] ToArray() => ms.ToArray();
        public void Byte(int v) => ms.WriteByte((byte)v);
        public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) { UShort(v); UShort(v >> 16); }
        public void Long(long v) { Int((int)v); Int((int)(v >> 32)); }
        public void Unicode(string s) => Bytes(Encoding.Unicode.GetBytes(s ?? ""));
        public void BVarChar(string s) { s = s ?? ""; Byte(s.Length); Unicode(s); }
        public void UsVarChar(string s) { s = s ?? ""; UShort(s.Length); Unicode(s); }
        public void BVarByte(byte[] b) { Byte(b.Length); Bytes(b); }

        void Sized(int token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            Byte(token);
            UShort(inner.Length);
            Bytes(inner.ToArray());
        }

        public void EnvChange(int type, string newValue, string oldValue) => Sized(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });
        public void EnvChange(int type, byte[] newValue, byte[] oldValue) => Sized(0xE3, w => { w.Byte(type); w.BVarByte(newValue); w.BVarByte(oldValue); });

        /// <summary>
        /// The same interface, TDS version, program name and build are acknowledged on every login,
        /// whatever the client asked for; a real server reports its own version.
        /// </summary>
        public void LoginAck() => Sized(0xAD, w =>
        {
            w.Byte(1);                                   // interface: SQL_TSQL
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            w.BVarChar("Microsoft SQL Server");
            w.Bytes(new byte[] { 14, 0, 0x07, 0xD0 });    // 14.0.2000
        });

        /// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
        public void Message(int token, int number, int cls, string text, string server) => Sized(token, w =>
        {
            // State, procedure name and line number are fixed here (1, empty, 1), while SQL Server
            // sends those of the statement that raised the message.
            w.Int(number); w.Byte(1); w.Byte(cls); w.UsVarChar(text); w.BVarChar(server); w.BVarChar(""); w.Int(1);
        });

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(int token, int status, int curCmd, long count) { Byte(token); UShort(status); UShort(curCmd); Long(count); }

        public void ReturnStatus(int value) { Byte(0x79); Int(value); }

        public void ColMetadata(IList<Column> cols)
        {
            Byte(0x81);
            UShort(cols.Count);
            // Every column goes out with user type 0 and the same fixed flags, and Column.Flags is
            // not read; SQL Server sends each column's own nullability, identity and updatability
            // bits.
            foreach (var c in cols) { Int(0); UShort(0x0009); TypeInfo(c.Type); BVarChar(c.Name); }
        }

        public void Row(IList<Column> cols, IList<object> values)
        {
            Byte(0xD1);
            for (int i = 0; i < cols.Count; i++) Value(cols[i].Type, i < values.Count ? values[i] : null);
        }

        public void ReturnValue(int ordinal, string name, TypeInfo t, object v)
        {
            Byte(0xAC); UShort(ordinal); BVarChar(name); Byte(0x01); Int(0); UShort(0x0001); TypeInfo(t); Value(t, v);
        }

        public void TypeInfo(TypeInfo t)
        {
            if (t.Raw != null) { Bytes(t.Raw); return; }
            Byte(t.Type);
            if (t.IsFixed || t.Type == T.DateN) return;
            if (t.IsDecimal) { Byte(t.Len); Byte(t.Prec); Byte(t.Scale); }
            else if (t.IsScaled) Byte(t.Scale);
            else if (t.IsByteLen) Byte(t.Len);
            else if (t.IsUShortLen) { UShort(t.Len); if (t.Collation != null) Bytes(t.Collation); }
            else throw new NotSupportedException("cannot describe TDS type 0x" + t.Type.ToString("X2"));
        }

        public void Value(TypeInfo t, object v)
        {
            byte[] b = v == null ? null : Codec.Encode(t, v);
            if (t.IsPlp)
            {
                if (b == null) { Long(-1); return; }
                Long(b.Length);
                if (b.Length > 0) { Int(b.Length); Bytes(b); }
                Int(0);
            }
            else if (t.IsFixed) Bytes(b ?? new byte[SqlServerStandIn.TypeInfo.FixedLen(t.Type)]);
            else if (t.IsByteLen) { if (b == null) Byte(0); else { Byte(b.Length); Bytes(b); } }
            else if (t.IsUShortLen)
            {
                if (b == null) { UShort(0xFFFF); return; }
                if (b.Length > 8000) Array.Resize(ref b, 8000);
                UShort(b.Length); Bytes(b);
            }
            else if (t.IsLongLen)
            {
                if (b == null) { Byte(0); return; }
                Byte(16); Bytes(new byte[16]); Bytes(new byte[8]); Int(b.Length); Bytes(b);
            }
            else throw new NotSupportedException("cannot send values of TDS type 0x" + t.Type.ToString("X2"));
        }
    }

    /// <summary>Reads a request message (after the packet headers were removed).</summary>
    internal sealed class TdsReader
    {
        readonly byte[] b;
        int p;
        public TdsReader(byte[] buffer) { b = buffer; }
        public int Pos { get => p; set => p = value; }
        public bool More => p < b.Length;
        public byte Peek() => b[p];
        public byte Byte() => b[p++];
        public int UShort() { int v = b[p] | (b[p + 1] << 8); p += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(b, p); p += 4; return v; }
        public long Long() { long v = BitConverter.ToInt64(b, p); p += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(b, p, r, 0, n); p += n; return r; }
        public string Unicode(int chars) { string s = Encoding.Unicode.GetString(b, p, chars * 2); p += chars * 2; return s; }
        public string BVarChar() => Unicode(Byte());
        public string UsVarChar() => Unicode(UShort());

        /// <summary>Skips ALL_HEADERS (SQL batch, RPC and transaction manager requests carry it in TDS 7.2+).</summary>
        public void SkipAllHeaders()
        {
            // Whatever the headers hold, including the transaction descriptor, is skipped unread,
            // where SQL Server uses it to tie the request to a transaction.
            if (b.Length - p < 4) return;
            int total = BitConverter.ToInt32(b, p);
            if (total >= 4 && total <= b.Length - p) p += total;
        }

        /// <summary>Reads a TYPE_INFO; colMetadata adds the table name of text/ntext/image (COLMETADATA form).</summary>
        public TypeInfo TypeInfo(bool colMetadata)
        {
            int start = p;
            var t = new TypeInfo { Type = Byte() };
            if (t.IsFixed) t.Len = SqlServerStandIn.TypeInfo.FixedLen(t.Type);
            else if (t.Type == T.DateN) t.Len = 3;
            else if (t.IsDecimal) { t.Len = Byte(); t.Prec = Byte(); t.Scale = Byte(); }
            else if (t.IsScaled) t.Scale = Byte();
            else if (t.IsByteLen) t.Len = Byte();
            else if (t.IsUShortLen) { t.Len = UShort(); if (t.IsAnsi || t.IsUnicode) t.Collation = Bytes(5); }
            else if (t.IsLongLen)
            {
                t.Len = Int();
                if (t.IsAnsi || t.IsUnicode) t.Collation = Bytes(5);
                if (colMetadata) { int parts = Byte(); for (int i = 0; i < parts; i++) UsVarChar(); }
            }
            else if (t.Type == T.Xml) { if (Byte() != 0) { BVarChar(); BVarChar(); UsVarChar(); } }
            else if (t.Type == T.Variant) t.Len = Int();
            else throw new NotSupportedException("TDS type 0x" + t.Type.ToString("X2") + " is not supported by the stand-in");
            t.Raw = new byte[p - start];
            Buffer.BlockCopy(b, start, t.Raw, 0, t.Raw.Length);
            return t;
        }

        /// <summary>Reads one value; row = ROW form (text pointers for text/ntext/image) rather than RPC form.</summary>
        public object Value(TypeInfo t, bool row)
        {
            // A NULLTYPE column has length 0, so it always yields null without reading any value
            // bytes.
            if (t.IsFixed) return t.Len == 0 ? null : Codec.Decode(t, Bytes(t.Len));
            if (t.IsByteLen) { int n = Byte(); return n == 0 ? null : Codec.Decode(t, Bytes(n)); }
            if (t.IsPlp)
            {
                long total = Long();
                if (total == -1) return null;
                var ms = new MemoryStream();
                for (int n = Int(); n != 0; n = Int()) ms.Write(Bytes(n), 0, n);
                return Codec.Decode(t, ms.ToArray());
            }
            if (t.IsUShortLen) { int n = UShort(); return n == 0xFFFF ? null : Codec.Decode(t, Bytes(n)); }
            if (t.IsLongLen)
            {
                if (row)
                {
                    int ptr = Byte();
                    if (ptr == 0) return null;
                    // The text pointer and timestamp that precede a text, ntext or image value in
                    // row form are read and thrown away; only the length and data are kept.
                    Bytes(ptr + 8);
                }
                int n = Int();
                return n == -1 ? null : Codec.Decode(t, Bytes(n));
            }
            // A sql_variant value is handed back as its raw bytes, base type and properties
            // included, while SQL Server interprets it as a value of its base type.
            if (t.Type == T.Variant) { int n = Int(); return n == 0 ? null : Bytes(n); }
            throw new NotSupportedException("TDS type 0x" + t.Type.ToString("X2") + " is not supported by the stand-in");
        }
    }
}

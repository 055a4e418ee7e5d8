// Stand-in for a ClickHouse server used by this project's development runs and tests: it speaks the
// ClickHouse HTTP interface and lets DuckDB (in memory) do the query work. It is not a database.
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace ClickHouseStandIn;

/// <summary>
/// ClickHouse type names, their DuckDB counterparts, and the RowBinary / TabSeparated encodings.
/// DateTime64(p) travels as Int64 counts of 10^-p s since the epoch, DateTime as UInt32 seconds.
/// </summary>
internal static class RowBinary
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly int EpochDay = DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber;

    /// <summary>Nullable(T) and LowCardinality(T) are T on the wire apart from Nullable's flag.</summary>
    private static string Unwrap(string type, out bool nullable)
    {
        nullable = false;
        while (Regex.Match(type, @"^(Nullable|LowCardinality)\((.*)\)$") is { Success: true } m)
        {
            nullable |= m.Groups[1].Value == "Nullable";
            type = m.Groups[2].Value.Trim();
        }
        return type;
    }

    /// <summary>-1 for a type that is not DateTime/DateTime64, else its precision.</summary>
    private static int Precision(string type) =>
        Regex.Match(type, @"^DateTime64\s*\(\s*(\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value)
        : Regex.IsMatch(type, @"^DateTime\b") ? 0 : -1;

    /// <summary>The DuckDB column type for a ClickHouse one; only types the stand-in can encode.</summary>
    public static string ToDuck(string chType)
    {
        var type = Unwrap(chType, out _);
        var p = Precision(type);
        if (p >= 0)
            return p == 0 ? "TIMESTAMP_S" : p <= 3 ? "TIMESTAMP_MS" : p <= 6 ? "TIMESTAMP" : "TIMESTAMP_NS";
        return type switch
        {
            "UInt8" => "UTINYINT", "UInt16" => "USMALLINT", "UInt32" => "UINTEGER", "UInt64" => "UBIGINT",
            "Int8" => "TINYINT", "Int16" => "SMALLINT", "Int32" => "INTEGER", "Int64" => "BIGINT",
            "Float32" => "FLOAT", "Float64" => "DOUBLE", "Bool" => "BOOLEAN", "String" => "VARCHAR", "Date" => "DATE",
            _ => throw new StandInException(50, $"Type {chType} is not supported by the stand-in"),
        };
    }

    /// <summary>What ClickHouse fills in for a column an INSERT leaves out.</summary>
    public static string DefaultLiteral(string chType)
    {
        var type = Unwrap(chType, out var nullable);
        return nullable ? "NULL"
            : Precision(type) >= 0 ? "'1970-01-01 00:00:00'"
            : Category(type) switch { 'S' => "''", 'B' => "false", 'D' => "'1970-01-01'", _ => "0" };
    }

    /// <summary>The ClickHouse type a DuckDB result column reports when no declared type fits.</summary>
    public static string FromDuck(Type type, string duckName)
    {
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
            return duckName switch
            {
                "TimestampNs" => "DateTime64(9, 'UTC')",
                "TimestampMs" => "DateTime64(3, 'UTC')",
                "TimestampS" => "DateTime('UTC')",
                _ => "DateTime64(6, 'UTC')",
            };
        return Type.GetTypeCode(type) switch
        {
            TypeCode.UInt64 => "UInt64", TypeCode.Int64 => "Int64", TypeCode.UInt32 => "UInt32",
            TypeCode.Int32 => "Int32", TypeCode.UInt16 => "UInt16", TypeCode.Int16 => "Int16",
            TypeCode.Byte => "UInt8", TypeCode.SByte => "Int8", TypeCode.Double or TypeCode.Decimal => "Float64",
            TypeCode.Single => "Float32", TypeCode.Boolean => "Bool",
            _ when type == typeof(BigInteger) => "Int64",
            _ when type == typeof(DateOnly) => "Date",
            _ => "String",
        };
    }

    /// <summary>Rough kind of a type (number, text, time, ...), to check a declared type fits a result.</summary>
    public static char Category(string chType)
    {
        var type = Unwrap(chType, out _);
        return Precision(type) >= 0 ? 'T' : type switch { "Date" => 'D', "String" => 'S', "Bool" => 'B', _ => 'N' };
    }

    public static void WriteLeb128(BinaryWriter w, ulong value)
    {
        do
        {
            var b = (byte)(value & 0x7F);
            value >>= 7;
            w.Write(value != 0 ? (byte)(b | 0x80) : b);
        } while (value != 0);
    }

    public static void WriteString(BinaryWriter w, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        WriteLeb128(w, (ulong)bytes.Length);
        w.Write(bytes);
    }

    private static string ReadString(BinaryReader r)
    {
        ulong length = 0;
        for (var shift = 0; ; shift += 7)
        {
            var b = r.ReadByte();
            length |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                break;
        }
        return Encoding.UTF8.GetString(r.ReadBytes(checked((int)length)));
    }

    /// <summary>Reads one RowBinary value of the column type as a DuckDB SQL literal.</summary>
    public static string ReadLiteral(BinaryReader r, string chType)
    {
        var type = Unwrap(chType, out var nullable);
        if (nullable && r.ReadByte() != 0)
            return "NULL";
        var p = Precision(type);
        if (p >= 0)
            return SqlText.Quote(FormatTime(p == 0 && !type.StartsWith("DateTime64") ? r.ReadUInt32() : r.ReadInt64(), p));
        return type switch
        {
            "UInt8" => r.ReadByte().ToString(Inv), "UInt16" => r.ReadUInt16().ToString(Inv),
            "UInt32" => r.ReadUInt32().ToString(Inv), "UInt64" => r.ReadUInt64().ToString(Inv),
            "Int8" => r.ReadSByte().ToString(Inv), "Int16" => r.ReadInt16().ToString(Inv),
            "Int32" => r.ReadInt32().ToString(Inv), "Int64" => r.ReadInt64().ToString(Inv),
            "Float32" => DoubleLiteral(r.ReadSingle()), "Float64" => DoubleLiteral(r.ReadDouble()),
            "Bool" => r.ReadByte() != 0 ? "true" : "false",
            "String" => SqlText.Quote(ReadString(r)),
            "Date" => SqlText.Quote(DateOnly.FromDayNumber(EpochDay + r.ReadUInt16()).ToString("yyyy-MM-dd", Inv)),
            _ => throw new StandInException(50, $"RowBinary input of {chType} is not supported by the stand-in"),
        };
    }

    private static string DoubleLiteral(double d) =>
        double.IsNaN(d) ? "'nan'::DOUBLE"
        : double.IsInfinity(d) ? (d > 0 ? "'inf'::DOUBLE" : "'-inf'::DOUBLE")
        : d.ToString("E17", Inv);

    private static long Pow10(int n) => (long)Math.Pow(10, n);

    /// <summary>A count of 10^-p s since the epoch as 'yyyy-MM-dd HH:mm:ss[.fff...]'.</summary>
    private static string FormatTime(long raw, int p)
    {
        var seconds = Math.DivRem(raw, Pow10(p), out var fraction);
        if (fraction < 0)
        {
            seconds--;
            fraction += Pow10(p);
        }
        var text = DateTime.UnixEpoch.AddSeconds(seconds).ToString("yyyy-MM-dd HH:mm:ss", Inv);
        return p == 0 ? text : text + "." + fraction.ToString(Inv).PadLeft(p, '0');
    }

    /// <summary>A DuckDB time value as a count of 10^-p s since the epoch (UTC).</summary>
    private static long TimeRaw(object? v, int p)
    {
        var dt = v switch
        {
            null => DateTime.UnixEpoch,
            DateTime d => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d,
            DateTimeOffset o => o.UtcDateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            _ => DateTime.Parse(Convert.ToString(v, Inv)!, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        };
        var ticks = dt.Ticks - DateTime.UnixEpoch.Ticks;
        if (p > 7)
            return ticks * Pow10(p - 7);
        var raw = Math.DivRem(ticks, Pow10(7 - p), out var rest);
        return rest < 0 ? raw - 1 : raw;
    }

    private static object? Plain(object? v) => v is BigInteger b ? (decimal)b : v;

    /// <summary>
    /// Writes one value in RowBinary. A NULL in a column that is not Nullable is written as the
    /// type's default, as ClickHouse reports an empty aggregate (max over no rows gives 0).
    /// </summary>
    public static void WriteValue(BinaryWriter w, string chType, object? v)
    {
        var type = Unwrap(chType, out var nullable);
        v = Plain(v);
        if (nullable)
        {
            w.Write((byte)(v is null ? 1 : 0));
            if (v is null)
                return;
        }
        var p = Precision(type);
        if (p >= 0 && type.StartsWith("DateTime64"))
            w.Write(TimeRaw(v, p));
        else if (p == 0)
            w.Write((uint)TimeRaw(v, 0));
        else if (type == "Date")
            w.Write((ushort)(TimeRaw(v, 0) / 86400));
        else if (type == "String")
            WriteString(w, Text(type, v));
        else
            w.Write(type switch
            {
                "UInt8" => [Convert.ToByte(v, Inv)],
                "Int8" => [(byte)Convert.ToSByte(v, Inv)],
                "Bool" => [Convert.ToBoolean(v, Inv) ? (byte)1 : (byte)0],
                "UInt16" => BitConverter.GetBytes(Convert.ToUInt16(v, Inv)),
                "Int16" => BitConverter.GetBytes(Convert.ToInt16(v, Inv)),
                "UInt32" => BitConverter.GetBytes(Convert.ToUInt32(v, Inv)),
                "Int32" => BitConverter.GetBytes(Convert.ToInt32(v, Inv)),
                "UInt64" => BitConverter.GetBytes(Convert.ToUInt64(v, Inv)),
                "Int64" => BitConverter.GetBytes(Convert.ToInt64(v, Inv)),
                "Float32" => BitConverter.GetBytes(Convert.ToSingle(v, Inv)),
                "Float64" => BitConverter.GetBytes(Convert.ToDouble(v, Inv)),
                _ => throw new StandInException(50, $"Output of {chType} is not supported by the stand-in"),
            });
    }

    /// <summary>A value as TabSeparated text (also how non-native types travel as String).</summary>
    public static string Text(string chType, object? v)
    {
        var type = Unwrap(chType, out var nullable);
        v = Plain(v);
        if (v is null && nullable)
            return "\\N";
        var p = Precision(type);
        if (p >= 0)
            return FormatTime(TimeRaw(v, p), p);
        return v switch
        {
            null => Category(type) == 'N' ? "0" : Category(type) == 'D' ? "1970-01-01" : "",
            double d => d.ToString("R", Inv),
            float f => f.ToString("R", Inv),
            bool b => b ? "true" : "false",
            DateOnly d => d.ToString("yyyy-MM-dd", Inv),
            _ => Convert.ToString(v, Inv) ?? "",
        };
    }

    /// <summary>Encodes a result in the requested output format.</summary>
    public static byte[] Encode(string format, IReadOnlyList<(string Name, string Type)> columns, List<object?[]> rows)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        switch (format.ToLowerInvariant())
        {
            case "rowbinarywithnamesandtypes" or "rowbinary":
                if (format.Length > "RowBinary".Length)
                {
                    WriteLeb128(w, (ulong)columns.Count);
                    foreach (var c in columns.Select(c => c.Name).Concat(columns.Select(c => c.Type)))
                        WriteString(w, c);
                }
                foreach (var row in rows)
                    for (var i = 0; i < columns.Count; i++)
                        WriteValue(w, columns[i].Type, row[i]);
                break;
            case "tabseparated" or "tsv" or "tabseparatedwithnames" or "tsvwithnames":
                var sb = new StringBuilder();
                if (format.EndsWith("names", StringComparison.OrdinalIgnoreCase))
                    sb.AppendJoin('\t', columns.Select(c => Escape(c.Name))).Append('\n');
                foreach (var row in rows)
                    sb.AppendJoin('\t', columns.Select((c, i) => Escape(Text(c.Type, row[i])))).Append('\n');
                w.Write(Encoding.UTF8.GetBytes(sb.ToString()));
                break;
            default:
                throw new StandInException(73, $"Output format {format} is not supported by the stand-in");
        }
        w.Flush();
        return ms.ToArray();
    }

    private static string Escape(string s) =>
        s == "\\N" ? s : s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
}

// Stand-in for a ClickHouse server used by this project's development runs and tests: it speaks the
// ClickHouse HTTP interface and lets DuckDB (in memory) do the query work. It is not a database.
using System.Text;
using System.Text.RegularExpressions;

namespace ClickHouseStandIn;

/// <summary>Text-level helpers that turn ClickHouse statements into ones DuckDB accepts.</summary>
internal static class SqlText
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// <summary>
    /// Same-length copy of the text with the inside of quotes blanked out (and, when nested is set,
    /// everything inside parentheses too), so searches only see the statement's own level.
    /// </summary>
    public static string Mask(string sql, bool nested = false)
    {
        var c = sql.ToCharArray();
        var quote = '\0';
        var depth = 0;
        for (var i = 0; i < c.Length; i++)
        {
            var ch = sql[i];
            if (quote != '\0')
            {
                if (ch == '\\' && i + 1 < c.Length)
                    c[i] = c[++i] = '_';
                else if (ch == quote && i + 1 < c.Length && sql[i + 1] == quote)
                    c[i] = c[++i] = '_';
                else if (ch == quote)
                    quote = '\0';
                else
                    c[i] = '_';
            }
            else if (ch is '\'' or '"' or '`')
                quote = ch;
            else if (nested && ch == '(')
                depth++;
            else if (nested && ch == ')')
                depth--;
            else if (depth > 0)
                c[i] = '_';
        }
        return new string(c);
    }

    /// <summary>Drops -- and /* */ comments that are not inside quotes.</summary>
    public static string StripComments(string sql)
    {
        var sb = new StringBuilder(sql.Length);
        var quote = '\0';
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            if (quote == '\0' && ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n')
                    i++;
                sb.Append('\n');
                continue;
            }
            if (quote == '\0' && ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                sb.Append(' ');
                continue;
            }
            if (quote != '\0' && ch == '\\' && i + 1 < sql.Length)
            {
                sb.Append(ch).Append(sql[++i]);
                continue;
            }
            if (quote == '\0' && ch is '\'' or '"' or '`')
                quote = ch;
            else if (ch == quote)
                quote = '\0';
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>Regex replace that only matches text outside quotes.</summary>
    public static string ReplaceOutside(string sql, string pattern, Func<Match, string> replacement)
    {
        var matches = Regex.Matches(Mask(sql), pattern, Options);
        var sb = new StringBuilder(sql);
        for (var k = matches.Count - 1; k >= 0; k--)
        {
            var m = matches[k];
            sb.Remove(m.Index, m.Length).Insert(m.Index, replacement(m));
        }
        return sb.ToString();
    }

    /// <summary>Splits at a separator that is outside quotes and parentheses.</summary>
    public static List<string> SplitTopLevel(string text, string separatorPattern)
    {
        var parts = new List<string>();
        var start = 0;
        foreach (Match m in Regex.Matches(Mask(text, nested: true), separatorPattern, Options))
        {
            parts.Add(text[start..m.Index]);
            start = m.Index + m.Length;
        }
        parts.Add(text[start..]);
        return parts;
    }

    public static int MatchingParen(string sql, int open)
    {
        var mask = Mask(sql);
        var depth = 0;
        for (var i = open; i < mask.Length; i++)
        {
            if (mask[i] == '(')
                depth++;
            else if (mask[i] == ')' && --depth == 0)
                return i;
        }
        throw new StandInException(62, "Unbalanced parentheses");
    }

    /// <summary>
    /// Separates "INSERT INTO t (cols) FORMAT F" from the data after it; the data is binary, so
    /// the split is found on bytes (Latin-1 keeps the offsets) and one newline after F is skipped.
    /// </summary>
    public static (string Sql, byte[]? Data) SplitInsertData(byte[] request)
    {
        if (request is [0xEF, 0xBB, 0xBF, ..])
            request = request[3..]; // the bulk copy starts its body with a UTF-8 byte order mark
        var latin = Encoding.Latin1.GetString(request, 0, Math.Min(request.Length, 64 * 1024));
        var m = Regex.Match(latin, @"^\s*INSERT\s+INTO\s+(TABLE\s+)?[\w.`""]+\s*(\([^)]*\))?\s*FORMAT\s+\w+", Options);
        if (!m.Success)
            return (Encoding.UTF8.GetString(request), null);
        var pos = m.Index + m.Length;
        while (pos < request.Length && request[pos] is (byte)' ' or (byte)'\t')
            pos++;
        if (pos < request.Length && request[pos] == '\r')
            pos++;
        if (pos < request.Length && request[pos] == '\n')
            pos++;
        return (Encoding.UTF8.GetString(request, 0, m.Index + m.Length), request[pos..]);
    }

    /// <summary>Comments, ON CLUSTER, database prefixes and a trailing ';' are dropped.</summary>
    public static string Normalize(string sql)
    {
        sql = ReplaceOutside(StripComments(sql), @"\bON\s+CLUSTER\s+(['""`][^'""`]*['""`]|[\w.{}-]+)", _ => " ");
        sql = ReplaceOutside(sql, @"\bdefault\.(?=[\w""`])", _ => "");
        return sql.Trim().TrimEnd(';').Trim();
    }

    /// <summary>
    /// ClickHouse-only spellings for DuckDB: version()/timezone() answered as constants, count()
    /// as count(*), backquoted names double-quoted, and SELECT TOP n as a LIMIT at the end.
    /// </summary>
    public static string Translate(string sql, Func<string, string?> duckTypeOf)
    {
        sql = ReplaceOutside(sql, @"\bversion\(\s*\)", _ => "'24.8.1'");
        sql = ReplaceOutside(sql, @"\btimezone\(\s*\)", _ => "'UTC'");
        sql = ReplaceOutside(sql, @"\bcount\(\s*\)", _ => "count(*)");
        sql = ReplaceOutside(sql, @"`[^`]*`", m => '"' + sql.Substring(m.Index + 1, m.Length - 2) + '"');
        string? limit = null;
        sql = ReplaceOutside(sql, @"^\s*SELECT\s+(DISTINCT\s+)?TOP\s+(\d+)\s", m =>
        {
            limit = m.Groups[2].Value;
            return "SELECT " + m.Groups[1].Value;
        });
        if (limit is not null)
            sql += " LIMIT " + limit;
        return CastReplaceItems(sql, duckTypeOf);
    }

    /// <summary>In SELECT * REPLACE(expr AS col, ...) each expr is cast to the column's type.</summary>
    private static string CastReplaceItems(string sql, Func<string, string?> duckTypeOf)
    {
        var m = Regex.Match(Mask(sql), @"\*\s*REPLACE\s*\(", Options);
        if (!m.Success)
            return sql;
        var open = m.Index + m.Length - 1;
        var close = MatchingParen(sql, open);
        var items = SplitTopLevel(sql[(open + 1)..close], ",").Select(item =>
        {
            var parts = SplitTopLevel(item, @"\sAS\s");
            var column = parts[^1].Trim().Trim('"', '`');
            var expr = string.Join(" AS ", parts[..^1]).Trim();
            var type = duckTypeOf(column);
            return type is null || parts.Count < 2 ? item.Trim() : $"CAST({expr} AS {type}) AS \"{column}\"";
        });
        return sql[..(open + 1)] + string.Join(", ", items) + sql[close..];
    }

    public static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    public static string QuoteName(string name) => '"' + name.Replace("\"", "\"\"") + '"';
}

// Part of the SQL Server stand-in: turns the T-SQL forms that the project's own SQL uses into
// SQLite, and works out which SQL Server type each result column would have.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Landevio.Stubs.SqlServer;

public enum TokenKind { Space, Word, Str, Num, Param, Sym }

public record struct Tok(TokenKind Kind, string Text);

/// <summary>A result column's SQL Server type; Scale is used by Decimal only.</summary>
public record ColType(char Code, int Scale = 0)
{
    public static readonly ColType Int = new('i'), BigInt = new('l'), Bit = new('b'), Float = new('f'),
        DateTime = new('d'), NVarChar = new('s');
    public static ColType Decimal(int scale) => new('m', scale);
}

public static class SqlTranslator
{
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "JOIN", "ON", "ORDER", "GROUP",
        "HAVING", "UNION", "LIMIT", "AS", "SELECT", "FROM"
    };

    public static List<Tok> Tokenize(string sql)
    {
        var toks = new List<Tok>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            var start = i;
            TokenKind kind;
            if (char.IsWhiteSpace(c)) { while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++; kind = TokenKind.Space; }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; kind = TokenKind.Space; }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2; kind = TokenKind.Space;
            }
            else if (c == '\'')
            {
                i++;
                while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\''))) i += sql[i] == '\'' ? 2 : 1;
                i++; kind = TokenKind.Str;
            }
            else if (c == '[') { i = sql.IndexOf(']', i) + 1; if (i == 0) i = sql.Length; kind = TokenKind.Word; }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                kind = c == '@' ? TokenKind.Param : TokenKind.Word;
            }
            else if (char.IsDigit(c)) { while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++; kind = TokenKind.Num; }
            else
            {
                i++;
                if (i < sql.Length && (c, sql[i]) is ('<', '=') or ('>', '=') or ('<', '>') or ('!', '=') or ('|', '|')) i++;
                kind = TokenKind.Sym;
            }
            toks.Add(new Tok(kind, sql[start..Math.Min(i, sql.Length)]));
        }
        return toks;
    }

    /// <summary>Splits a batch into statements at the semicolons outside parentheses.</summary>
    public static List<List<Tok>> Statements(string sql) =>
        Split(Tokenize(sql), ";", _ => false).Where(s => s.Any(t => t.Kind != TokenKind.Space)).ToList();

    /// <summary>How far a token opens (1) or closes (-1) parentheses.</summary>
    private static int Nesting(Tok t) => t.Kind != TokenKind.Sym ? 0 : t.Text == "(" ? 1 : t.Text == ")" ? -1 : 0;

    /// <summary>
    /// Splits tokens at each separator outside parentheses, up to the first token outside them that
    /// stop accepts.
    /// </summary>
    private static List<List<Tok>> Split(IEnumerable<Tok> tokens, string separator, Func<Tok, bool> stop)
    {
        var parts = new List<List<Tok>> { new() };
        var depth = 0;
        foreach (var t in tokens)
        {
            depth += Nesting(t);
            if (depth == 0 && stop(t)) break;
            if (depth == 0 && t.Kind == TokenKind.Sym && t.Text == separator) parts.Add(new());
            else parts[^1].Add(t);
        }
        return parts;
    }

    private static bool Is(Tok t, string text) => t.Kind != TokenKind.Str && t.Text.Equals(text, StringComparison.OrdinalIgnoreCase);

    private static int Next(List<Tok> t, int i)
    {
        for (i++; i < t.Count; i++) if (t[i].Kind != TokenKind.Space) return i;
        return t.Count;
    }

    private static int Prev(List<Tok> t, int i)
    {
        for (i--; i >= 0; i--) if (t[i].Kind != TokenKind.Space) return i;
        return -1;
    }

    private static bool At(List<Tok> t, int i, string text) => i >= 0 && i < t.Count && Is(t[i], text);

    /// <summary>Index of the parenthesis that closes the one at open.</summary>
    private static int Close(List<Tok> t, int open)
    {
        var depth = 0;
        for (var i = open; i < t.Count; i++)
            if ((depth += Nesting(t[i])) == 0 && i > open) return i;
        return t.Count - 1;
    }

    /// <summary>Index of the last AS between from and to that sits outside any parentheses.</summary>
    private static int TopLevelAs(List<Tok> t, int from, int to)
    {
        int depth = 0, found = -1;
        for (var i = from; i < to; i++)
        {
            depth += Nesting(t[i]);
            if (depth == 0 && Is(t[i], "AS")) found = i;
        }
        return found;
    }

    /// <summary>Rewrites T-SQL into SQLite's dialect.</summary>
    public static string ToSqlite(List<Tok> source)
    {
        var t = new List<Tok>(source);
        void Set(int i, string text) => t[i] = t[i] with { Text = text };
        for (var i = 0; i < t.Count; i++)
        {
            var n = Next(t, i);
            if (Is(t[i], "ISNULL") && At(t, n, "("))
                Set(i, "IFNULL");
            else if (Is(t[i], "dbo") && At(t, n, "."))
            {
                Set(i, ""); Set(n, "");
            }
            else if (Is(t[i], "GETDATE") && At(t, n, "(") && At(t, Next(t, n), ")"))
            {
                // GETDATE() becomes local time as text to whole seconds, unlike SQL Server, which
                // returns a datetime with fractions of a second.
                Set(i, "strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')"); Set(n, ""); Set(Next(t, n), "");
            }
            else if ((Is(t[i], "INFORMATION_SCHEMA") || Is(t[i], "sys")) && At(t, n, ".") && Next(t, n) < t.Count)
            {
                var view = Next(t, n);
                Set(i, $"{t[i].Text.ToLowerInvariant()}_{t[view].Text.ToLowerInvariant()}"); Set(n, ""); Set(view, "");
            }
            else if (t[i].Kind == TokenKind.Sym && t[i].Text == "+" && (Prev(t, i) >= 0 && t[Prev(t, i)].Kind == TokenKind.Str || n < t.Count && t[n].Kind == TokenKind.Str))
                Set(i, "||");
            else if (Is(t[i], "CAST") && At(t, n, "("))
            {
                var close = Close(t, n);
                var asAt = TopLevelAs(t, n + 1, close);
                // CAST(x AS DATE) turns into text with the time set to 00:00:00, not a date value
                // as in SQL Server.
                if (asAt > 0 && At(t, Next(t, asAt), "DATE"))
                {
                    Set(i, "strftime");
                    t.Insert(n + 1, new Tok(TokenKind.Space, "'%Y-%m-%d 00:00:00', "));
                    for (var j = asAt + 1; j <= close; j++) Set(j, "");
                }
            }
            else if (Is(t[i], "SELECT") && At(t, n, "TOP") && Next(t, n) < t.Count && t[Next(t, n)].Kind == TokenKind.Num)
            {
                // Only TOP followed by a plain number is rewritten, into a LIMIT placed where the
                // enclosing statement or parenthesis ends. TOP (n) and TOP @n reach SQLite
                // unchanged, and SQLite has no TOP.
                var count = t[Next(t, n)].Text;
                Set(Next(t, n), ""); Set(n, "");
                int depth = 0, end = i;
                while (end < t.Count && (depth += Nesting(t[end])) >= 0) end++;
                t.Insert(end, new Tok(TokenKind.Word, $" LIMIT {count} "));
            }
        }
        var sb = new StringBuilder();
        foreach (var tok in t) sb.Append(tok.Text);
        return sb.ToString();
    }

    /// <summary>
    /// The declared type of each item in the statement's first select list, or null where the
    /// expression alone does not tell (the values decide then). columns maps table to column to its
    /// declared type.
    /// </summary>
    public static List<ColType?>? SelectTypes(List<Tok> stmt, Dictionary<string, Dictionary<string, string>> columns)
    {
        var t = stmt.Where(x => x.Kind != TokenKind.Space).ToList();
        var select = t.FindIndex(x => Is(x, "SELECT"));
        if (select < 0) return null;

        // Table aliases, from every FROM and JOIN of the statement.
        var aliases = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < t.Count; i++)
        {
            if (!Is(t[i], "FROM") && !Is(t[i], "JOIN")) continue;
            var j = i + 1;
            string? table = null;
            if (t[j].Text == "(") j = Close(t, j) + 1;
            else
            {
                while (j + 2 < t.Count && t[j + 1].Text == ".") j += 2;
                table = t[j].Text.Trim('[', ']');
                aliases[table] = table;
                j++;
            }
            if (j < t.Count && Is(t[j], "AS")) j++;
            if (j < t.Count && t[j].Kind == TokenKind.Word && !Keywords.Contains(t[j].Text)) aliases[t[j].Text] = table;
        }

        // The select list: top-level items up to FROM.
        var k = select + 1;
        if (At(t, k, "DISTINCT")) k++;
        if (At(t, k, "TOP")) k += 2;
        var items = Split(t.Skip(k), ",", x => Is(x, "FROM") || Is(x, "UNION") || Is(x, "ORDER") || Is(x, "WHERE"));

        ColType? Column(string? alias, string name)
        {
            var tables = alias == null ? aliases.Values.Distinct() : aliases.TryGetValue(alias, out var table) ? [table] : [];
            foreach (var tbl in tables)
                if (tbl != null && columns.TryGetValue(tbl, out var cols) && cols.TryGetValue(name.Trim('[', ']'), out var decl))
                    return FromDeclared(decl);
            return null;
        }

        ColType? TypeOf(List<Tok> e)
        {
            if (e.Count == 0) return null;
            if (e.Count == 1 && e[0].Kind == TokenKind.Word) return Column(null, e[0].Text);
            if (e.Count == 3 && e[1].Text == "." && e[2].Kind == TokenKind.Word) return Column(e[0].Text, e[2].Text);
            if (e.Count < 3 || e[1].Text != "(" || Close(e, 1) != e.Count - 1) return null;
            if (Is(e[0], "COUNT")) return ColType.Int;
            if (Is(e[0], "CAST"))
            {
                var asAt = TopLevelAs(e, 2, e.Count - 1);
                return asAt < 0 ? null : FromDeclared(string.Concat(e.Skip(asAt + 1).Take(e.Count - asAt - 2).Select(x => x.Text)));
            }
            if (Is(e[0], "ISNULL") || Is(e[0], "IFNULL") || Is(e[0], "COALESCE"))
                return TypeOf(Split(e.Skip(2).Take(e.Count - 3), ",", _ => false)[0]);
            return null;
        }

        return items.Select(item =>
        {
            if (item.Count >= 2 && Is(item[^2], "AS")) item = item[..^2];
            else if (item.Count >= 2 && item[^1].Kind == TokenKind.Word && !Is(item[^1], "END")
                     && (item[^2].Kind is TokenKind.Word or TokenKind.Str or TokenKind.Num || item[^2].Text == ")"))
                item = item[..^1];
            return TypeOf(item);
        }).ToList();
    }

    /// <summary>Maps a declared T-SQL (or SQLite) type name to the type sent for it.</summary>
    public static ColType? FromDeclared(string decl)
    {
        var m = Regex.Match(decl.Trim().ToUpperInvariant(), @"^([A-Z0-9_]+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        // DATE maps to DateTime and REAL to Float, whereas SQL Server has its own date type and a
        // four-byte real.
        return m.Groups[1].Value switch
        {
            "INT" or "INTEGER" or "SMALLINT" or "TINYINT" => ColType.Int,
            "BIGINT" => ColType.BigInt,
            "BIT" => ColType.Bit,
            "FLOAT" or "REAL" or "DOUBLE" => ColType.Float,
            "DECIMAL" or "NUMERIC" => ColType.Decimal(m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0),
            "MONEY" or "SMALLMONEY" => ColType.Decimal(4),
            "DATETIME" or "DATE" or "DATETIME2" or "SMALLDATETIME" => ColType.DateTime,
            "CHAR" or "VARCHAR" or "NCHAR" or "NVARCHAR" or "TEXT" or "NTEXT" or "SYSNAME" => ColType.NVarChar,
            _ => null
        };
    }

    private static readonly Regex DateText = new(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}(:\d{2}(\.\d+)?)?)?$");

    /// <summary>The type that a column's values call for, when its expression does not tell.</summary>
    public static ColType FromValues(IEnumerable<object?> values)
    {
        var present = values.Where(v => v is not null and not DBNull).ToList();
        // A column whose expression gives no type and whose values are all null goes out as
        // NVarChar, whatever SQL Server would have typed it.
        if (present.Count == 0) return ColType.NVarChar;
        if (present.All(v => v is long)) return present.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? ColType.Int : ColType.BigInt;
        if (present.All(v => v is long or double)) return ColType.Float;
        // Text that looks like a date is sent as DateTime even when the column holds plain text,
        // which SQL Server would send as a string.
        if (present.All(v => v is string s && DateText.IsMatch(s))) return ColType.DateTime;
        return ColType.NVarChar;
    }

    public static DateTime ParseDate(string s) =>
        DateTime.ParseExact(s, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None);
}

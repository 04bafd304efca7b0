using System.Text;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// A lexical reading of SQL text, enough to split it into statements and see their keywords:
/// comments, string literals, quoted identifiers and dollar-quoted bodies are skipped, so a
/// keyword inside them does not count. It does not parse SQL and judges nothing a function
/// call does.
/// </summary>
internal static class SqlText
{
    /// <summary>Statement heads a read-only tool lets through.</summary>
    private static readonly HashSet<string> ReadHeads = new(StringComparer.Ordinal)
    {
        "SELECT", "WITH", "VALUES", "TABLE", "SHOW", "EXPLAIN", "DESCRIBE", "DESC",
    };

    /// <summary>Reserved words that write wherever they stand (a data-modifying CTE, SELECT … INTO, FOR UPDATE).</summary>
    private static readonly HashSet<string> WriteWords = new(StringComparer.Ordinal)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "UPSERT", "DROP", "ALTER", "CREATE", "TRUNCATE", "GRANT", "REVOKE", "INTO",
    };

    /// <summary>One statement: its text as written and its keywords (upper-cased words outside literals).</summary>
    public sealed record Statement(string Text, IReadOnlyList<string> Words);

    /// <summary>Splits on semicolons outside literals and comments; empty statements are dropped.</summary>
    public static IReadOnlyList<Statement> Split(string sql)
    {
        var statements = new List<Statement>();
        var words = new List<string>();
        var start = 0;
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            if (c == '-' && At(sql, i + 1) == '-')
            {
                i = sql.IndexOf('\n', i) is var eol and >= 0 ? eol + 1 : sql.Length;
            }
            else if (c == '/' && At(sql, i + 1) == '*')
            {
                i = SkipBlockComment(sql, i);
            }
            else if (c == '\'')
            {
                // E'…' strings take backslash escapes.
                var escapes = i > 0 && sql[i - 1] is 'E' or 'e' && (i < 2 || !IsWordChar(sql[i - 2]));
                i = SkipQuoted(sql, i, '\'', escapes);
            }
            else if (c is '"' or '`')
            {
                i = SkipQuoted(sql, i, c, false);
            }
            else if (c == '[')
            {
                i = sql.IndexOf(']', i + 1) is var close and >= 0 ? close + 1 : sql.Length;
            }
            else if (c == '$' && DollarTag(sql, i) is { } tag)
            {
                var close = sql.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                i = close < 0 ? sql.Length : close + tag.Length;
            }
            else if (c == ';')
            {
                Add(sql[start..i]);
                start = i + 1;
                i++;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                var end = i;
                while (end < sql.Length && IsWordChar(sql[end]))
                {
                    end++;
                }

                words.Add(sql[i..end].ToUpperInvariant());
                i = end;
            }
            else
            {
                i++;
            }
        }

        Add(sql[start..]);
        return statements;

        void Add(string text)
        {
            if (words.Count > 0)
            {
                statements.Add(new Statement(text.Trim(), words.ToList()));
            }

            words.Clear();
        }
    }

    /// <summary>
    /// Why <paramref name="sql"/> is not one read-only statement, or null when it looks like one.
    /// A lexical check only: the server's read-only transaction or role is the real guard.
    /// </summary>
    public static string? ReadOnlyProblem(string sql)
    {
        var statements = Split(sql);
        if (statements.Count == 0)
        {
            return "the SQL holds no statement";
        }

        if (statements.Count > 1)
        {
            return "send one statement at a time";
        }

        var words = statements[0].Words;
        if (!ReadHeads.Contains(words[0]))
        {
            return $"only reading statements are allowed here ({string.Join(", ", ReadHeads.Order())}), not {words[0]}";
        }

        return words.FirstOrDefault(WriteWords.Contains) is { } write
            ? $"the statement contains {write}, which writes or locks; this tool only reads"
            : null;
    }

    /// <summary>The statement with whitespace collapsed, cut to <paramref name="max"/> characters.</summary>
    public static string Summary(string text, int max = 160)
    {
        var collapsed = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                if (collapsed.Length > 0 && collapsed[^1] != ' ')
                {
                    collapsed.Append(' ');
                }
            }
            else
            {
                collapsed.Append(c);
            }
        }

        var summary = collapsed.ToString().Trim();
        return summary.Length <= max ? summary : summary[..max] + "…";
    }

    private static char At(string text, int index) => index < text.Length ? text[index] : '\0';

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '$';

    private static int SkipBlockComment(string sql, int i)
    {
        // Block comments nest in PostgreSQL.
        var depth = 0;
        while (i < sql.Length)
        {
            if (sql[i] == '/' && At(sql, i + 1) == '*')
            {
                depth++;
                i += 2;
            }
            else if (sql[i] == '*' && At(sql, i + 1) == '/')
            {
                depth--;
                i += 2;
                if (depth == 0)
                {
                    return i;
                }
            }
            else
            {
                i++;
            }
        }

        return sql.Length;
    }

    private static int SkipQuoted(string sql, int i, char quote, bool backslashEscapes)
    {
        i++;
        while (i < sql.Length)
        {
            if (backslashEscapes && sql[i] == '\\')
            {
                i += 2;
                continue;
            }

            if (sql[i] == quote)
            {
                // A doubled quote is an escaped one.
                if (At(sql, i + 1) == quote)
                {
                    i += 2;
                    continue;
                }

                return i + 1;
            }

            i++;
        }

        return sql.Length;
    }

    /// <summary>The <c>$tag$</c> opening a dollar-quoted body at <paramref name="i"/>, if one does.</summary>
    private static string? DollarTag(string sql, int i)
    {
        if (i > 0 && IsWordChar(sql[i - 1]))
        {
            return null;
        }

        var end = i + 1;
        while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_'))
        {
            end++;
        }

        if (end >= sql.Length || sql[end] != '$' || (end > i + 1 && char.IsDigit(sql[i + 1])))
        {
            return null;
        }

        return sql[i..(end + 1)];
    }
}

using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

// Rewrites the few T-SQL forms the service sends that MariaDB does not take. Nothing else is
// touched: @Name parameters, trailing ';' and the rest go to MariaDB as written.
//   -- comment                          -> removed (MariaDB wants a space after "--")
//   DATEDIFF_BIG(unit, a, b)            -> TIMESTAMPDIFF(unit, a, b)
//   DATEADD(unit, n, d)                 -> TIMESTAMPADD(unit, n, CAST(d AS DATETIME))  (typed DATETIME)
//   SELECT TOP n ... (in any subquery)  -> SELECT ... LIMIT n  (at the end of that SELECT)
static class TSql
{
    public static string Translate(string sql)
    {
        sql = StripLineComments(sql);
        sql = ReplaceCalls(sql, "DATEDIFF_BIG", a => $"TIMESTAMPDIFF({a[0]}, {a[1]}, {a[2]})");
        sql = ReplaceCalls(sql, "DATEADD", a => $"TIMESTAMPADD({a[0]}, {a[1]}, CAST({a[2]} AS DATETIME))");
        return TopToLimit(sql);
    }

    // A copy of the text with the inside of quoted strings and identifiers blanked out, so that
    // searching it for keywords, parentheses and commas ignores them; positions stay the same.
    static string Mask(string sql)
    {
        var s = new StringBuilder(sql);
        char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                else s[i] = ' ';
            }
            else if (c is '\'' or '"' or '`') quote = c;
            else if (c == '[') quote = ']';
        }
        return s.ToString();
    }

    static string StripLineComments(string sql)
    {
        string mask = Mask(sql);
        var s = new StringBuilder();
        for (int i = 0; i < sql.Length; i++)
        {
            if (mask[i] == '-' && i + 1 < sql.Length && mask[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                if (i < sql.Length) s.Append('\n');
                continue;
            }
            s.Append(sql[i]);
        }
        return s.ToString();
    }

    // Replaces each three-argument call NAME(a, b, c) with build([a, b, c]).
    static string ReplaceCalls(string sql, string name, Func<string[], string> build)
    {
        var pattern = new Regex($@"\b{name}\s*\(", RegexOptions.IgnoreCase);
        for (int from = 0; ;)
        {
            string mask = Mask(sql);
            var m = pattern.Match(mask, from);
            if (!m.Success) return sql;
            int open = m.Index + m.Length - 1, depth = 0, close = -1;
            var commas = new List<int>();
            for (int i = open; i < mask.Length && close < 0; i++)
            {
                if (mask[i] == '(') depth++;
                else if (mask[i] == ')' && --depth == 0) close = i;
                else if (mask[i] == ',' && depth == 1) commas.Add(i);
            }
            if (close < 0 || commas.Count != 2) { from = m.Index + m.Length; continue; }
            var args = new[]
            {
                sql[(open + 1)..commas[0]].Trim(),
                sql[(commas[0] + 1)..commas[1]].Trim(),
                sql[(commas[1] + 1)..close].Trim(),
            };
            sql = sql[..m.Index] + build(args) + sql[(close + 1)..];
            from = m.Index;
        }
    }

    static readonly Regex Top = new(@"\bSELECT(\s+DISTINCT)?\s+(?<top>TOP\s*(\(\s*(?<n>\d+)\s*\)|(?<n>\d+)))", RegexOptions.IgnoreCase);

    // SELECT TOP n: drop "TOP n" and put "LIMIT n" where that SELECT ends: before the ')' that
    // closes its subquery, before a ';' on its level, or at the end (before trailing ';').
    static string TopToLimit(string sql)
    {
        while (true)
        {
            string mask = Mask(sql);
            var m = Top.Match(mask);
            if (!m.Success) return sql;
            var top = m.Groups["top"];
            int end = m.Index + m.Length, depth = 0;
            for (; end < mask.Length; end++)
            {
                char c = mask[end];
                if (c == '(') depth++;
                else if (c == ')' && depth-- == 0) break;
                else if (c == ';' && depth == 0) break;
            }
            int at = end;
            while (at > m.Index + m.Length && (char.IsWhiteSpace(sql[at - 1]) || sql[at - 1] == ';')) at--;
            sql = sql[..top.Index] + sql[(top.Index + top.Length)..at] + $" LIMIT {m.Groups["n"].Value}" + sql[at..];
        }
    }
}

using System.Text;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>Splits a PostgreSQL script at the ';' that end its statements, reading quotes, comments and COPY data as psql does.</summary>
public sealed partial class PostgreSqlStatementSplitter : IScriptParser
{
    public sealed record ScanResult(IReadOnlyList<(int Line, string Error)> Problems, IReadOnlyList<ScriptBatch> Batches);

    public ScanResult Analyze(string script)
    {
        (List<(int, string)> problems, List<ScriptBatch> batches, _) = Scan(script);
        return new ScanResult(problems, batches);
    }

    public IReadOnlyList<ScriptBatch> Split(string script) => Analyze(script).Batches;

    public static IReadOnlyList<(int Start, int End, int Line)> MetaCommands(string script) => Scan(script).Meta;

    private static (List<(int, string)> Problems, List<ScriptBatch> Batches, List<(int Start, int End, int Line)> Meta) Scan(string s)
    {
        var problems = new List<(int, string)>();
        var batches = new List<ScriptBatch>();
        var meta = new List<(int, int, int)>();
        int line = 1, start = 0, startLine = 1;
        bool code = false, lineStart = true;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\n') { line++; lineStart = true; continue; }
            if (char.IsWhiteSpace(c)) continue;
            bool first = lineStart;
            lineStart = false;
            int end;
            string open;
            if (c == '\\' && first)
            {
                end = LineEnd(s, i);
                meta.Add((i, end, line));
                string command = s[i..end].Trim();
                problems.Add((line, $"psql meta-command '{command.Split(' ', '\t')[0]}' is not supported by bsm; only \\i, \\ir and \\copy ... from are"));
                if (!CopyMetaRegex().IsMatch(command)) { i = end - 1; continue; }
                // Its rows follow; a row such as `\N` is data, not a meta-command.
                int after = CopyData(s, Math.Min(end + 1, s.Length), null);
                if (after < 0) after = s.Length;
                line += s.AsSpan(i, after - i).Count('\n');
                (i, lineStart) = (after - 1, true);
                continue;
            }
            if (c == ';')
            {
                string text = s[start..(i + 1)];
                int next = i + 1;
                if (CopyStdinRegex().IsMatch(text))
                {
                    var rows = new StringBuilder();
                    int newline = s.IndexOf('\n', i);
                    next = newline < 0 ? -1 : CopyData(s, newline + 1, rows);
                    if (next < 0) { problems.Add((line, "COPY FROM STDIN data has no terminating line '\\.'")); next = s.Length; }
                    text += "\n" + rows + "\\.\n";
                    line += s.AsSpan(i, next - i).Count('\n');
                    lineStart = true;
                }
                if (code) batches.Add(new ScriptBatch(text, startLine));
                (start, startLine, code, i) = (next, line, false, next - 1);
                continue;
            }

            Match dollar = c == '$' && !IsWordChar(s, i - 1) ? DollarQuoteRegex().Match(s, i) : Match.Empty;
            if (c == '-' && At(s, i + 1) == '-') (end, open) = (LineEnd(s, i), "");
            else if (c == '/' && At(s, i + 1) == '*') (end, open) = (CommentEnd(s, i), "comment");
            else if (c == '\'') (end, open) = (QuoteEnd(s, i, '\'', At(s, i - 1) is 'E' or 'e' && !IsWordChar(s, i - 2)), "quoted string");
            else if (c == '"') (end, open) = (QuoteEnd(s, i, '"', false), "quoted identifier");
            else if (dollar.Success)
            {
                int close = s.IndexOf(dollar.Value, i + dollar.Length, StringComparison.Ordinal);
                (end, open) = (close < 0 ? -1 : close + dollar.Length, "dollar-quoted string");
            }
            else { code = true; continue; }

            code |= open is not ("" or "comment");
            if (end < 0) { problems.Add((line, $"unterminated {open}")); end = s.Length; }
            line += s.AsSpan(i, end - i).Count('\n');
            i = end - 1;
        }
        if (code) batches.Add(new ScriptBatch(s[start..], startLine));
        return (problems, batches, meta);
    }

    /// <summary>Inline COPY rows from <paramref name="from"/> up to the line <c>\.</c>: the index after that line, or -1 when it is missing.</summary>
    private static int CopyData(string s, int from, StringBuilder? rows)
    {
        while (from < s.Length)
        {
            int end = LineEnd(s, from);
            string row = s[from..end].TrimEnd('\r');
            from = Math.Min(end + 1, s.Length);
            if (row.Trim() == "\\.") return from;
            rows?.Append(row).Append('\n');
        }
        return -1;
    }

    private static int CommentEnd(string s, int i)
    {
        for (int k = i + 2, depth = 1; k < s.Length - 1; k++)
        {
            if (s[k] == '/' && s[k + 1] == '*') { depth++; k++; }
            else if (s[k] == '*' && s[k + 1] == '/') { k++; if (--depth == 0) return k + 1; }
        }
        return -1;
    }

    private static int QuoteEnd(string s, int i, char quote, bool backslashEscapes)
    {
        for (int k = i + 1; k < s.Length; k++)
        {
            if (backslashEscapes && s[k] == '\\') k++;
            else if (s[k] == quote && At(s, ++k) != quote) return k;
        }
        return -1;
    }

    private static int LineEnd(string s, int i) => s.IndexOf('\n', i) is var end and >= 0 ? end : s.Length;

    private static char At(string s, int i) => i >= 0 && i < s.Length ? s[i] : '\0';

    private static bool IsWordChar(string s, int i) => At(s, i) is var c && (char.IsLetterOrDigit(c) || c is '_' or '$');

    [GeneratedRegex(@"\G\$(?:[A-Za-z_\u0080-\uFFFF][\w\u0080-\uFFFF]*)?\$")]
    private static partial Regex DollarQuoteRegex();

    [GeneratedRegex(@"\A(?:\s+|--[^\n]*\n|/\*.*?\*/)*COPY\s[^;]*?\bFROM\s+STDIN\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex CopyStdinRegex();

    [GeneratedRegex(@"^\\copy\s.*\bfrom\s+p?stdin\b", RegexOptions.IgnoreCase)]
    private static partial Regex CopyMetaRegex();
}

/*
 * Splits scripts into batches at GO lines while ignoring GO inside comments, strings and quoted
 * identifiers. It does this by matching against a blanked copy of the script that has the same
 * length, so match offsets point straight into the original text. Each batch records the line it
 * starts on. GO n repeats the preceding batch n times, and whitespace-only batches are dropped.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>Splits a T-SQL script at lines holding only GO (with an optional repeat count), as sqlcmd does.</summary>
public sealed partial class TSqlBatchParser : IScriptParser
{
    public IReadOnlyList<ScriptBatch> Split(string script)
    {
        var batches = new List<ScriptBatch>();
        int start = 0, line = 1;
        // Blank keeps length and line breaks, so go.Index is a valid offset into script.
        foreach (Match go in GoRegex().Matches(Blank(script)))
        {
            // "GO 3" adds three copies of the batch; a bare GO adds one.
            Add(batches, script[start..go.Index], line, go.Groups[1].Success ? int.Parse(go.Groups[1].Value, CultureInfo.InvariantCulture) : 1);
            // The +1 skips the newline after GO, and Math.Min covers a GO on the last line. For
            // "SELECT 1\nGO\nSELECT 2", Index 9 and Length 2 give next 12, and two newlines move
            // line to 3.
            int next = Math.Min(go.Index + go.Length + 1, script.Length);
            line += script.AsSpan(start, next - start).Count('\n');
            start = next;
        }
        Add(batches, script[start..], line, 1);
        return batches;
    }

    private static void Add(List<ScriptBatch> batches, string text, int line, int count) =>
        batches.AddRange(Enumerable.Repeat(new ScriptBatch(text, line), string.IsNullOrWhiteSpace(text) ? 0 : count));

    /// <summary>
    /// The text with comments, strings and quoted identifiers as spaces (line breaks stay, so offsets keep their lines); an
    /// unterminated one is reported with its offset and what it is.
    /// </summary>
    internal static string Blank(string sql, Action<int, string>? unterminated = null)
    {
        char[] text = sql.ToCharArray();
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i], next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            int end;
            string what = c == '\'' ? "quoted string" : "quoted identifier";
            // A line comment ends at its newline, which stays, and it is never unterminated.
            if (c == '-' && next == '-') (end, what) = (sql.IndexOf('\n', i) is var newline and >= 0 ? newline : sql.Length, "");
            else if (c == '/' && next == '*') (end, what) = (CommentEnd(sql, i), "comment");
            else if (c is '\'' or '"' or '[') end = QuoteEnd(sql, i, c == '[' ? ']' : c);
            else continue;
            // An unterminated construct is blanked through to the end of the text.
            if (end < 0) { unterminated?.Invoke(i, what); end = sql.Length; }
            for (int k = i; k < end; k++) if (text[k] != '\n') text[k] = ' ';
            // The loop increment then resumes at end.
            i = end - 1;
        }
        return new string(text);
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

    private static int QuoteEnd(string s, int i, char close)
    {
        for (int k = i + 1; k < s.Length; k++)
            if (s[k] == close && (++k >= s.Length || s[k] != close)) return k;
        return -1;
    }

    /// <summary>
    /// Matches a line holding only GO, case-insensitively, with optional blanks and count.
    /// Multiline anchors each line, and \r? allows CRLF endings.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*GO(?:[ \t]+([0-9]+))?[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex GoRegex();
}

using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>
/// Reports what PostgreSQL cannot do inside the change bsm applies as one transaction. Errors stop the deploy before the change
/// runs -- <c>CREATE INDEX CONCURRENTLY</c> would otherwise fail only after any earlier statement of the same change has run.
/// A script is split first, and comments are ignored, so a statement in a comment is not reported.
/// </summary>
public sealed partial class PostgreSqlLinter : IScriptLinter
{
    public IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context)
    {
        var diagnostics = new List<LintDiagnostic>();
        bool inTransaction = !context.Flags.HasFlag(ChangeFlags.NoTransaction);

        PostgreSqlStatementSplitter.ScanResult scan = splitter.Analyze(script);
        foreach ((int line, string error) in scan.Problems)
            diagnostics.Add(new LintDiagnostic(LintSeverity.Error, error, line, "BSM005"));

        foreach (ScriptBatch batch in scan.Batches)
        {
            string text = StripComments(batch.Text);
            // A batch's own `StartLine` is where its comments begin; the first of its own code is a few lines later.
            int codeLine = batch.StartLine + LeadingLines(batch.Text);

            if (inTransaction)
            {
                Match match = NonTransactionalRegex().Match(text);
                if (match.Success)
                {
                    diagnostics.Add(new LintDiagnostic(LintSeverity.Error,
                        $"{Collapse(match.Value)} cannot run inside a transaction block. Mark '{context.ChangeName}' with !notx in bsm.plan and make the script safe to re-run.",
                        codeLine, "BSM001"));
                }
            }

            if (inTransaction)
            {
                Match match = TransactionControlRegex().Match(text);
                if (match.Success)
                {
                    diagnostics.Add(new LintDiagnostic(LintSeverity.Error,
                        $"{Collapse(match.Value).ToUpperInvariant()} inside a change that bsm already runs in a transaction would end bsm's transaction. Remove it, or mark the change !notx if it manages its own transactions.",
                        codeLine, "BSM003"));
                }
            }

            if (inTransaction && EnumAddValueRegex().IsMatch(text))
            {
                diagnostics.Add(new LintDiagnostic(LintSeverity.Warning,
                    "A value added with ALTER TYPE ... ADD VALUE cannot be used until the transaction commits; statements later in this change that use it will fail. Put them in a later change.",
                    codeLine, "BSM007"));
            }
        }

        return diagnostics.OrderBy(d => d.Line).ToList();
    }

    /// <summary>
    /// The text with comments replaced by spaces rather than removed, so keywords on either side do not join up.
    /// </summary>
    private static string StripComments(string sql) => CommentRegex().Replace(sql, " ").Trim();

    /// <summary>Lines of comments and blank lines before a batch's code, i.e. where its code begins relative to its `StartLine`.</summary>
    private static int LeadingLines(string sql)
    {
        Match match = LeadingCommentRegex().Match(sql);
        return match.Success ? match.Value.Count(c => c == '\n') : 0;
    }

    private static string Collapse(string text) => WhitespaceRegex().Replace(text.Trim(), " ");

    [GeneratedRegex(@"--[^\n]*|/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex CommentRegex();

    [GeneratedRegex(@"\A(?:\s+|--[^\n]*\n|/\*.*?\*/)*", RegexOptions.Singleline)]
    private static partial Regex LeadingCommentRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\A(?:CREATE\s+(?:UNIQUE\s+)?INDEX\s+CONCURRENTLY|DROP\s+INDEX\s+CONCURRENTLY|REINDEX\b[^;]*\bCONCURRENTLY|VACUUM|CREATE\s+DATABASE|DROP\s+DATABASE|ALTER\s+SYSTEM|CREATE\s+TABLESPACE|DROP\s+TABLESPACE|CREATE\s+SUBSCRIPTION|DROP\s+SUBSCRIPTION|ALTER\s+DATABASE\b[^;]*\bSET\s+TABLESPACE)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NonTransactionalRegex();

    [GeneratedRegex(@"\A(?:BEGIN|START\s+TRANSACTION|COMMIT|END|ABORT|ROLLBACK(?!\s+TO\b)(?!\s+PREPARED\b))\b(?!\s*;?\s*\$)", RegexOptions.IgnoreCase)]
    private static partial Regex TransactionControlRegex();

    [GeneratedRegex(@"\AALTER\s+TYPE\b[^;]*\bADD\s+VALUE\b", RegexOptions.IgnoreCase)]
    private static partial Regex EnumAddValueRegex();

    private readonly PostgreSqlStatementSplitter splitter = new();
}

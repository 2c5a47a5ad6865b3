using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>
/// Reports what SQL Server cannot do inside the change bsm applies as one transaction. Errors stop the deploy before the change
/// runs. Comments, strings and quoted identifiers are blanked first, so a statement in them is not reported.
/// </summary>
public sealed partial class TSqlLinter : IScriptLinter
{
    public IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context)
    {
        var diagnostics = new List<LintDiagnostic>();
        bool inTransaction = !context.Flags.HasFlag(ChangeFlags.NoTransaction);

        foreach (ScriptBatch batch in parser.Split(script))
        {
            string text = TSqlBatchParser.Blank(batch.Text, (index, what) => diagnostics.Add(
                new LintDiagnostic(LintSeverity.Error, $"unterminated {what}", LineOf(batch, index), "BSM005")));
            // A procedure, function or trigger is the whole of its batch; its body runs when it is called, not when the change creates it.
            if (!inTransaction || ModuleRegex().IsMatch(text)) continue;

            foreach (Match match in NonTransactionalRegex().Matches(text))
            {
                diagnostics.Add(new LintDiagnostic(LintSeverity.Error,
                    $"{Collapse(match.Value)} cannot run inside a user transaction. Mark '{context.ChangeName}' with !notx in bsm.plan and make the script safe to re-run.",
                    LineOf(batch, match.Index), "BSM001"));
            }

            foreach (Match match in TransactionControlRegex().Matches(text))
            {
                // Rolling back to a savepoint of the change's own leaves bsm's transaction open.
                string name = match.Groups["name"].Value;
                if (name.Length > 0 && SaveRegex().Matches(text[..match.Index]).Any(save => save.Groups["name"].Value.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                diagnostics.Add(new LintDiagnostic(LintSeverity.Error,
                    $"{Collapse(match.Value).ToUpperInvariant()} inside a change that bsm already runs in a transaction would end bsm's transaction. Remove it, or mark the change !notx if it manages its own transactions.",
                    LineOf(batch, match.Index), "BSM003"));
            }
        }

        // A batch repeated by `GO n` is reported once.
        return diagnostics.Distinct().OrderBy(d => d.Line).ToList();
    }

    private static int LineOf(ScriptBatch batch, int index) => batch.StartLine + batch.Text.AsSpan(0, index).Count('\n');

    private static string Collapse(string text) => WhitespaceRegex().Replace(text.Trim(), " ");

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\A\s*(?:CREATE(?:\s+OR\s+ALTER)?|ALTER)\s+(?:PROC(?:EDURE)?|FUNCTION|TRIGGER)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ModuleRegex();

    [GeneratedRegex(@"\b(?:(?:CREATE|ALTER|DROP)\s+DATABASE\b(?!\s+(?:SCOPED|AUDIT|ENCRYPTION)\b)|(?:BACKUP|RESTORE)\s+(?:DATABASE|LOG)\b|RECONFIGURE\b|(?:CREATE|ALTER|DROP)\s+FULLTEXT\s+(?:CATALOG|INDEX)\b)", RegexOptions.IgnoreCase)]
    private static partial Regex NonTransactionalRegex();

    // `WITH ROLLBACK IMMEDIATE` is an option of ALTER DATABASE, not a transaction statement.
    [GeneratedRegex(@"(?<!\bWITH\s+)\b(?:BEGIN\s+(?:DISTRIBUTED\s+)?TRAN(?:SACTION)?|COMMIT|ROLLBACK(?:\s+TRAN(?:SACTION)?\b(?:\s+(?<name>@?\w+))?)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TransactionControlRegex();

    [GeneratedRegex(@"\bSAVE\s+TRAN(?:SACTION)?\s+(?<name>@?\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex SaveRegex();

    private readonly TSqlBatchParser parser = new();
}

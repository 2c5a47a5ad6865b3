using Badger.SqlMigrate.Core.Plan;

namespace Badger.SqlMigrate.Core.Providers;

/// <summary>One unit the session sends to the server; StartLine is 1-based in the script.</summary>
public sealed record ScriptBatch(string Text, int StartLine);

/// <summary>Splits a script into the batches the session sends one by one.</summary>
public interface IScriptParser
{
    IReadOnlyList<ScriptBatch> Split(string script);
}

public interface IScriptLinter
{
    IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context);
}

/// <summary>Kind is a <c>ScriptKinds</c> value.</summary>
public sealed record LintContext(string ChangeName, string Kind, ChangeFlags Flags);

public sealed record LintDiagnostic(LintSeverity Severity, string Message, int Line, string Code);

public enum LintSeverity
{
    Error,
    Warning,
}

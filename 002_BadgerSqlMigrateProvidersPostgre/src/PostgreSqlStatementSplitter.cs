using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.PostgreSql;

public sealed class PostgreSqlStatementSplitter : IScriptParser
{
    public sealed record ScanResult(IReadOnlyList<(int Line, string Error)> Problems, IReadOnlyList<ScriptBatch> Batches);

    public ScanResult Analyze(string script) => throw new NotImplementedException();

    public IReadOnlyList<ScriptBatch> Split(string script) => Analyze(script).Batches;

    public static IReadOnlyList<(int Start, int End, int Line)> MetaCommands(string script) => throw new NotImplementedException();
}

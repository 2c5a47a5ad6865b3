using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer;

public sealed class TSqlBatchParser : IScriptParser
{
    public IReadOnlyList<ScriptBatch> Split(string script) => throw new NotImplementedException();
}

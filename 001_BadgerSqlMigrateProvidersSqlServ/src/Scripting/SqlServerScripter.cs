using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer.Scripting;

public sealed class SqlServerScripter : ISchemaScripter
{
    public Task<SchemaScript> ScriptAsync(IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options, CancellationToken cancellationToken) => throw new NotImplementedException();
}

using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.PostgreSql;

public sealed class PostgreSqlProvider : IDatabaseProvider
{
    public const string IdValue = "postgresql";

    public string Id => IdValue;

    public string DisplayName => "PostgreSQL";

    public ProviderCapabilities Capabilities => throw new NotImplementedException();

    public IScriptParser Parser => throw new NotImplementedException();

    public IScriptLinter Linter => throw new NotImplementedException();

    public IStateStore StateStore => throw new NotImplementedException();

    public IDeployLock Lock => throw new NotImplementedException();

    public ISchemaInspector Schema => throw new NotImplementedException();

    public ISchemaScripter? Scripter => throw new NotImplementedException();

    public IEnvironmentResources? Resources => null;

    public IScratchDatabases? ScratchDatabases => throw new NotImplementedException();

    public IScriptIncludes? Includes => throw new NotImplementedException();

    public string DefaultSchema => "public";

    public IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment) => PostgreSqlConnectionFactory.Validate(environment);

    public Endpoint? ResolveEndpoint(DeploymentEnvironment environment) => PostgreSqlConnectionFactory.ResolveEndpoint(environment);

    public string? ResolveDatabaseName(DeploymentEnvironment environment) => PostgreSqlConnectionFactory.ResolveDatabaseName(environment);

    public Task<IDatabaseSession> OpenSessionAsync(DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(IDatabaseSession session, CancellationToken cancellationToken) => throw new NotImplementedException();

    public string FormatBatchSeparator() => string.Empty;

    public string FormatComment(string text) => "-- " + text;

    public string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

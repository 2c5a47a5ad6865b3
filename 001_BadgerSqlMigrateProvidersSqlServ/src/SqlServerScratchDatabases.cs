using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer;

public sealed class SqlServerScratchDatabases : IScratchDatabases
{
    private readonly SqlServerProvider provider;

    public SqlServerScratchDatabases(SqlServerProvider provider) => this.provider = provider;

    public Task<IScratchDatabase> CreateAsync(DeploymentEnvironment environment, SessionContext context, bool keep, CancellationToken cancellationToken) => throw new NotImplementedException();
}

using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

public static class SqlServerConnectionFactory
{
    public static IReadOnlyList<string> Validate(DeploymentEnvironment environment) => throw new NotImplementedException();

    public static Endpoint ResolveEndpoint(DeploymentEnvironment environment) => throw new NotImplementedException();

    public static (SqlConnection Connection, string Description, IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> KeyStores) Create(DeploymentEnvironment environment, SessionContext context) => throw new NotImplementedException();
}

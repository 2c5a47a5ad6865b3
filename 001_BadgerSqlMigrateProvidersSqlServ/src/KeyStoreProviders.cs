using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

public static class KeyStoreProviders
{
    public static void Register(string name, SqlColumnEncryptionKeyStoreProvider provider) => throw new NotImplementedException();
}

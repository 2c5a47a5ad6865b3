using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>Always Encrypted key-store providers by name, handed to every new session.</summary>
public static class KeyStoreProviders
{
    private static readonly ConcurrentDictionary<string, SqlColumnEncryptionKeyStoreProvider> Registered = new(StringComparer.Ordinal);

    public static void Register(string name, SqlColumnEncryptionKeyStoreProvider provider) => Registered[name] = provider;

    internal static Dictionary<string, SqlColumnEncryptionKeyStoreProvider> Snapshot() =>
        new Dictionary<string, SqlColumnEncryptionKeyStoreProvider>(Registered, StringComparer.Ordinal);
}

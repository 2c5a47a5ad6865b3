/*
 * Checks Azure Key Vault support for SQL Server Always Encrypted. The connection factory returns a
 * Key Vault key store, and asks for an Entra token provider, only when provider settings name an
 * AZURE_KEY_VAULT column master key. The store's encrypted key reads back, but is refused after
 * any one byte changes.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Azure.Security.KeyVault.Keys;
using Azure.Security.KeyVault.Keys.Cryptography;
using Badger.SqlMigrate.Connectivity;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Badger.SqlMigrate.Providers.SqlServer;

namespace Badger.SqlMigrate.Tests;

public sealed class KeyVaultTests
{
    private const string KeyPath = "https://myapp-prod-kv.vault.azure.net/keys/cmk/0123456789abcdef";

    [Fact]
    public void SessionGetsTheKeyVaultKeyStoreOnlyWhereAlwaysEncryptedNamesIt()
    {
        // Records each authentication kind the factory asks a token provider for.
        var asked = new List<AuthenticationKind?>();
        var context = new SessionContext
        {
            CreateTokenProvider = (kind, options) => { asked.Add(kind); return EntraTokenProvider.Create(kind, options, "test:keyvault", _ => { }); },
        };
        var environment = new DeploymentEnvironment
        {
            Name = "prod", Host = "127.0.0.1", Authentication = AuthenticationKind.Password, User = "sa", Password = "x",
            ProviderSettings = (JsonObject)JsonNode.Parse($$"""
                { "alwaysEncrypted": { "columnMasterKeys": { "CMK_Prod": { "keyStore": "AZURE_KEY_VAULT", "keyPath": "{{KeyPath}}" } } } }
                """)!,
        };

        var (connection, _, keyStores) = SqlServerConnectionFactory.Create(environment, context);
        connection.Dispose();
        Assert.IsType<AzureKeyVaultKeyStore>(keyStores[AzureKeyVaultKeyStore.Name]);
        // One request for EntraDefault, although the environment itself logs in with a password.
        Assert.Equal([AuthenticationKind.EntraDefault], asked);

        var plain = SqlServerConnectionFactory.Create(environment with { ProviderSettings = new JsonObject() }, context);
        plain.Connection.Dispose();
        Assert.Empty(plain.KeyStores);
        // Without alwaysEncrypted settings no store is built and no further token provider is
        // requested.
        Assert.Single(asked);
    }

    [Theory]
    [InlineData(0)]    // version
    [InlineData(1)]    // key path length
    [InlineData(3)]    // ciphertext length
    [InlineData(5)]    // key path
    [InlineData(-300)] // ciphertext
    [InlineData(-1)]   // signature
    public void EncryptedKeyIsReadBackAndRefusedWhenAnyByteChanges(int changed)
    {
        using var rsa = RSA.Create(2048);
        // The client wraps a local RSA key, so encrypting and decrypting need no vault.
        var store = new AzureKeyVaultKeyStore(_ => new CryptographyClient(new JsonWebKey(rsa, includePrivateParameters: true)));
        byte[] key = RandomNumberGenerator.GetBytes(32);

        byte[] value = store.EncryptColumnEncryptionKey(KeyPath, "RSA_OAEP", key);
        Assert.Equal(key, store.DecryptColumnEncryptionKey(KeyPath, "RSA_OAEP", value));

        // A negative position counts from the end, so -1 flips the low bit of the last byte.
        value[changed < 0 ? value.Length + changed : changed] ^= 1;
        Assert.Throws<MigrationException>(() => store.DecryptColumnEncryptionKey(KeyPath, "RSA_OAEP", value));
    }
}

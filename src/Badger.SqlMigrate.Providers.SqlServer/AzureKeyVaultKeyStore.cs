using System.Text;
using Azure;
using Azure.Core;
using Azure.Security.KeyVault.Keys.Cryptography;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>The AZURE_KEY_VAULT key store: column master keys are Key Vault RSA keys, named by their key identifier URL.</summary>
public sealed class AzureKeyVaultKeyStore(Func<string, CryptographyClient> clients) : SqlColumnEncryptionKeyStoreProvider
{
    public const string Name = "AZURE_KEY_VAULT";

    private const byte Version = 1;

    public AzureKeyVaultKeyStore(IAccessTokenProvider tokens)
        : this(keyPath => new CryptographyClient(new Uri(keyPath), new Credential(tokens)))
    {
    }

    // The value SQL Server keeps and SqlClient reads: version, key path and ciphertext lengths (UInt16 LE),
    // the lowercase key path (UTF-16LE), the ciphertext, then a signature over all of these.
    public override byte[] EncryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] columnEncryptionKey)
    {
        byte[] path = Encoding.Unicode.GetBytes(masterKeyPath.ToLowerInvariant());
        return Use<byte[]>(masterKeyPath, client =>
        {
            byte[] ciphertext = client.WrapKey(KeyWrapAlgorithm.RsaOaep, columnEncryptionKey).EncryptedKey;
            byte[] message = [Version, .. BitConverter.GetBytes((ushort)path.Length), .. BitConverter.GetBytes((ushort)ciphertext.Length), .. path, .. ciphertext];
            return [.. message, .. client.SignData(SignatureAlgorithm.RS256, message).Signature];
        });
    }

    public override byte[] DecryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] encryptedColumnEncryptionKey)
    {
        byte[] value = encryptedColumnEncryptionKey;
        int start = value.Length < 5 ? 0 : 5 + BitConverter.ToUInt16(value, 1);
        int end = start == 0 ? 0 : start + BitConverter.ToUInt16(value, 3);
        return Use<byte[]>(masterKeyPath, client =>
            end > 0 && value[0] == Version && end < value.Length && client.VerifyData(SignatureAlgorithm.RS256, value[..end], value[end..]).IsValid
                ? client.UnwrapKey(KeyWrapAlgorithm.RsaOaep, value[start..end]).Key
                : throw new MigrationException($"the encrypted column encryption key for '{masterKeyPath}' is damaged or was not made with that column master key."));
    }

    public override byte[] SignColumnMasterKeyMetadata(string masterKeyPath, bool allowEnclaveComputations) =>
        Use(masterKeyPath, client => client.SignData(SignatureAlgorithm.RS256, Metadata(masterKeyPath, allowEnclaveComputations)).Signature);

    public override bool VerifyColumnMasterKeyMetadata(string masterKeyPath, bool allowEnclaveComputations, byte[] signature) =>
        Use(masterKeyPath, client => client.VerifyData(SignatureAlgorithm.RS256, Metadata(masterKeyPath, allowEnclaveComputations), signature).IsValid);

    // The column master key's metadata: provider name, key path and whether enclaves may use it.
    private static byte[] Metadata(string masterKeyPath, bool allowEnclaveComputations) =>
        Encoding.Unicode.GetBytes((Name + masterKeyPath + allowEnclaveComputations).ToLowerInvariant());

    private T Use<T>(string masterKeyPath, Func<CryptographyClient, T> operation)
    {
        try { return operation(clients(masterKeyPath)); }
        // A vault that cannot be reached fails with the retries' AggregateException; its first attempt tells why.
        catch (Exception exception) when (exception is RequestFailedException or AggregateException or UriFormatException)
        {
            throw new MigrationException($"Azure Key Vault key '{masterKeyPath}': {(exception.InnerException ?? exception).Message}", exception);
        }
    }

    // The client asks for the scope the vault's challenge names (https://vault.azure.net/.default).
    private sealed class Credential(IAccessTokenProvider tokens) : TokenCredential
    {
        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken) =>
            tokens.GetTokenAsync(requestContext.Scopes, cancellationToken).GetAwaiter().GetResult();

        public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken) =>
            await tokens.GetTokenAsync(requestContext.Scopes, cancellationToken).ConfigureAwait(false);
    }
}

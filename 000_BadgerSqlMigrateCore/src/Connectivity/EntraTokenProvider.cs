using Azure.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Connectivity;

/// <summary>Entra ID access tokens, one Azure.Identity credential per Entra authentication kind.</summary>
public sealed class EntraTokenProvider : IAccessTokenProvider
{
    public string DefaultScope => throw new NotImplementedException();

    public static EntraTokenProvider? Create(AuthenticationKind? kind, EntraOptions options, string cacheName, Action<string> prompt) => throw new NotImplementedException();

    public Task<AccessToken> GetTokenAsync(IReadOnlyList<string> scopes, CancellationToken cancellationToken) => throw new NotImplementedException();

    /// <summary>Removes saved sign-ins; returns how many.</summary>
    public static int ClearSavedSignIns() => throw new NotImplementedException();
}

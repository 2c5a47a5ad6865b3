using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>Checks a deployment environment and builds the SqlClient connection for it.</summary>
public static class SqlServerConnectionFactory
{
    public const string EntraScope = "https://database.windows.net/.default";

    public const string AlwaysEncryptedSection = "alwaysEncrypted";

    private static readonly string[] KnownSettings = [SchemaFingerprintSettings.SectionName, AlwaysEncryptedSection];

    public static IReadOnlyList<string> Validate(DeploymentEnvironment environment)
    {
        var problems = new List<string>();
        string name = environment.Name;
        if (environment.ConnectionString is null && string.IsNullOrWhiteSpace(environment.Host))
            problems.Add($"environment '{name}': set either 'connectionString' or 'host'.");
        if (environment.ConnectionString is not null)
        {
            try { _ = new SqlConnectionStringBuilder(environment.ConnectionString); }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                problems.Add($"environment '{name}': invalid connectionString: {exception.Message}");
            }
        }
        problems.AddRange(environment.ConnectionPropertyProblems(() => new SqlConnectionStringBuilder()));
        if (environment.Authentication is AuthenticationKind.Password && string.IsNullOrEmpty(environment.User) && !HasUser(environment.ConnectionString))
            problems.Add($"environment '{name}': password authentication requires 'user'.");
        foreach (string key in environment.ProviderSettings.Select(kv => kv.Key).Where(k => !KnownSettings.Contains(k, StringComparer.OrdinalIgnoreCase)))
            problems.Add($"environment '{name}': unknown SQL Server setting '{key}'. Known: {string.Join(", ", KnownSettings)}.");
        try { _ = SchemaFingerprintSettings.From(environment); }
        catch (MigrationException exception) { problems.Add(exception.Message); }
        return problems;
    }

    /// <summary>
    /// The endpoint the connection targets: host and port, else the connection string's Data Source
    /// ("tcp:host,port"; a named instance "host\instance" counts as the default port).
    /// </summary>
    public static Endpoint ResolveEndpoint(DeploymentEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(environment.Host))
            return new Endpoint(environment.Host, environment.Port ?? 1433);
        string source = new SqlConnectionStringBuilder(environment.ConnectionString ?? string.Empty).DataSource.Trim();
        if (source.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            source = source[4..];
        int port = 1433;
        int comma = source.LastIndexOf(',');
        if (comma >= 0)
        {
            if (int.TryParse(source[(comma + 1)..].Trim(), out int textPort)) port = textPort;
            source = source[..comma];
        }
        int backslash = source.IndexOf('\\', StringComparison.Ordinal);
        if (backslash >= 0) source = source[..backslash];
        return new Endpoint(source.Length == 0 ? "localhost" : source.Trim(), port);
    }

    public static (SqlConnection Connection, string Description, IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> KeyStores) Create(
        DeploymentEnvironment environment, SessionContext context)
    {
        var builder = environment.ConnectionString is { } text ? new SqlConnectionStringBuilder(text) : new SqlConnectionStringBuilder();

        // Structured properties come after the connection string, so they override what the string holds.
        if (!string.IsNullOrWhiteSpace(environment.Host))
            builder.DataSource = $"{environment.Host},{environment.Port ?? 1433}";
        // An endpoint override (an SSH tunnel) replaces host and port.
        if (context.EndpointOverride is { } local)
            builder.DataSource = $"{local.Host},{local.Port}";
        if (!string.IsNullOrWhiteSpace(environment.Database))
            builder.InitialCatalog = environment.Database;

        IAccessTokenProvider? tokens = null;
        // An environment signing in without Entra (a password) reaches the vault with the default credential chain.
        var vaultKind = AuthenticationKind.EntraDefault;
        switch (environment.Authentication)
        {
            case AuthenticationKind.Password:
                if (!string.IsNullOrEmpty(environment.User)) builder.UserID = environment.User;
                if (environment.Password is not null) builder.Password = environment.Password;
                break;
            case AuthenticationKind.Integrated or AuthenticationKind.EntraKerberos:
                builder.IntegratedSecurity = true;
                break;
            case { } kind when kind.ToString().StartsWith("Entra", StringComparison.Ordinal):
                tokens = context.Tokens ?? throw new MigrationException($"environment '{environment.Name}': {kind} needs a token source, but none was supplied.");
                vaultKind = kind;
                break;
        }

        if (environment.Tls.Mode is { } mode)
        {
            builder.Encrypt = mode switch
            {
                TlsMode.Disable or TlsMode.Optional => SqlConnectionEncryptOption.Optional,
                TlsMode.Strict => SqlConnectionEncryptOption.Strict,
                _ => SqlConnectionEncryptOption.Mandatory,
            };
        }
        if (environment.Tls.TrustServerCertificate)
            builder.TrustServerCertificate = true;
        if (environment.Tls.ServerCertificate is { } certificate)
            builder.ServerCertificate = Path.GetFullPath(certificate, context.BaseDirectory);
        if (environment.Tls.HostNameInCertificate is { } hostName)
            builder.HostNameInCertificate = hostName;
        // Names the connection in sys.dm_exec_sessions unless the connection string already does.
        if (!builder.ShouldSerialize("Application Name"))
            builder.ApplicationName = "Badger SQL Migrate";
        if (environment.CommandTimeoutSeconds is { } seconds)
            builder.CommandTimeout = seconds;
        foreach ((string key, string value) in environment.ConnectionProperties)
            builder[key] = value;

        // A key store registered through SqlServerProvider.RegisterKeyStoreProvider wins over this one.
        var keyStores = KeyStoreProviders.Snapshot();
        if (!keyStores.ContainsKey(AzureKeyVaultKeyStore.Name) && SqlServerEnvironmentResources.UsesKeyStore(environment, AzureKeyVaultKeyStore.Name)
            && context.CreateTokenProvider(vaultKind, environment.Entra) is { } vaultTokens)
            keyStores[AzureKeyVaultKeyStore.Name] = new AzureKeyVaultKeyStore(vaultTokens);

        var connection = new SqlConnection(builder.ConnectionString);
        if (tokens is not null)
        {
            try
            {
                connection.AccessTokenCallback = async (_, cancellationToken) =>
                {
                    var token = await tokens.GetTokenAsync([EntraScope], cancellationToken).ConfigureAwait(false);
                    return new SqlAuthenticationToken(token.Token, token.ExpiresOn);
                };
            }
            catch (InvalidOperationException exception)
            {
                // SqlClient refuses a token callback beside a user, password or Authentication keyword.
                connection.Dispose();
                throw new MigrationException($"environment '{environment.Name}': {environment.Authentication}: {exception.Message}", exception);
            }
        }

        Endpoint target = ResolveEndpoint(environment);
        string description = $"sqlserver://{target.Host}:{target.Port}/{builder.InitialCatalog}{(context.EndpointOverride is null ? string.Empty : " (via ssh)")}";
        return (connection, description, keyStores);
    }

    private static bool HasUser(string? connectionString)
    {
        if (connectionString is null)
            return false;
        try { return !string.IsNullOrEmpty(new SqlConnectionStringBuilder(connectionString).UserID); }
        catch (Exception exception) when (exception is ArgumentException or FormatException) { return false; }
    }
}

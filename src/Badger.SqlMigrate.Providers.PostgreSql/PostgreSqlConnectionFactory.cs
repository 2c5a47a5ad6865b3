using System.Text.Json;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Npgsql;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>
/// Checks a deployment environment and builds the Npgsql connection settings for it.
/// </summary>
public static class PostgreSqlConnectionFactory
{
    public const string EntraScope = "https://ossrdbms-aad.database.windows.net/.default";

    public static IReadOnlyList<string> Validate(DeploymentEnvironment environment)
    {
        var problems = new List<string>();
        string name = environment.Name;
        if (environment.ConnectionString is null && string.IsNullOrWhiteSpace(environment.Host))
            problems.Add($"environment '{name}': set either 'connectionString' or 'host'.");
        if (environment.ConnectionString is not null)
        {
            try { _ = new NpgsqlConnectionStringBuilder(environment.ConnectionString); }
            catch (ArgumentException exception)
            {
                problems.Add($"environment '{name}': invalid connectionString: {exception.Message}");
            }
        }
        problems.AddRange(environment.ConnectionPropertyProblems(() => new NpgsqlConnectionStringBuilder()));
        if (environment.Authentication is { } authentication && !Supported.Contains(authentication))
            problems.Add($"environment '{name}': authentication '{authentication}' is not available for PostgreSQL (it is specific to SQL Server). Use password, integrated (Kerberos), or an Entra token flow such as entraDefault.");
        bool entra = environment.Authentication is { } a && a.ToString().StartsWith("Entra", StringComparison.Ordinal);
        if ((environment.Authentication is AuthenticationKind.Password || entra) && string.IsNullOrEmpty(environment.User) && !HasUser(environment.ConnectionString))
            problems.Add(entra
                ? $"environment '{name}': Entra sign-in to PostgreSQL needs 'user': the Entra user, group or managed identity name the server knows."
                : $"environment '{name}': password authentication requires 'user'.");
        if (environment.Tls.HostNameInCertificate is not null)
            problems.Add($"environment '{name}': tls.hostNameInCertificate is not supported by PostgreSQL; with an SSH tunnel use tls.mode 'mandatory' (encrypt without host-name check) or connect by the certificate's host name.");
        foreach (string key in environment.ProviderSettings.Select(kv => kv.Key).Where(k => !string.Equals(k, PostgreSqlFingerprintSettings.SectionName, StringComparison.OrdinalIgnoreCase)))
            problems.Add($"environment '{name}': unknown PostgreSQL setting '{key}'. Known: {PostgreSqlFingerprintSettings.SectionName}.");
        try { _ = PostgreSqlFingerprintSettings.From(environment); }
        catch (MigrationException exception) { problems.Add(exception.Message); }
        return problems;
    }

    /// <summary>
    /// The endpoint the connection targets. Npgsql accepts <c>host</c> as a comma-separated list; only the first entry is
    /// used here, and a <c>host:port</c> entry is split into its host and port.
    /// </summary>
    public static Endpoint ResolveEndpoint(DeploymentEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(environment.Host))
            return new Endpoint(environment.Host, environment.Port ?? 5432);
        var builder = new NpgsqlConnectionStringBuilder(environment.ConnectionString ?? string.Empty);
        string host = (builder.Host ?? "localhost").Split(',')[0];
        // A port written after the host takes precedence over the builder's port.
        int colon = host.LastIndexOf(':');
        return colon <= 0 || !int.TryParse(host[(colon + 1)..], out int textPort)
            ? new Endpoint(host, builder.Port)
            : new Endpoint(host[..colon], textPort);
    }

    /// <summary>
    /// The database the connection targets: the environment's <c>database</c>, else a <c>Database</c> in
    /// <c>connectionProperties</c>, else the one in the connection string; null when none is given.
    /// </summary>
    public static string? ResolveDatabaseName(DeploymentEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(environment.Database))
            return environment.Database;
        if (environment.ConnectionProperties.TryGetValue("Database", out string? fromProperties))
            return fromProperties;
        return environment.ConnectionString is { } text ? new NpgsqlConnectionStringBuilder(text).Database : null;
    }

    /// <summary>The resulting builder and a printable description of the target.</summary>
    public static async Task<(NpgsqlConnectionStringBuilder Builder, string Description)> BuildAsync(
        DeploymentEnvironment environment,
        SessionContext context,
        CancellationToken cancellationToken)
    {
        var builder = environment.ConnectionString is { } text ? new NpgsqlConnectionStringBuilder(text) : new NpgsqlConnectionStringBuilder();

        // Structured properties come AFTER the connection string, so they override what the string holds.
        if (!string.IsNullOrWhiteSpace(environment.Host))
        {
            builder.Host = environment.Host;
            builder.Port = environment.Port ?? 5432;
        }
        if (!string.IsNullOrWhiteSpace(environment.Database))
            builder.Database = environment.Database;
        Endpoint target = ResolveEndpoint(environment);

        // An endpoint override (an SSH tunnel) replaces host and port.
        Endpoint? endpointOverride = context.EndpointOverride;
        if (endpointOverride is not null)
        {
            builder.Host = endpointOverride.Host;
            builder.Port = endpointOverride.Port;
        }
        if (!string.IsNullOrEmpty(environment.User))
            builder.Username = environment.User;
        switch (environment.Authentication)
        {
            case AuthenticationKind.Password:
                builder.Password = environment.Password;
                break;
            case AuthenticationKind.Integrated:
                // Kerberos/SSPI: no password.
                builder.Password = null;
                break;
            case var entraKind when entraKind.ToString().StartsWith("Entra", StringComparison.Ordinal):
                // An access token is a password from Npgsql's side. It travels inside the connection, so the
                // transport is raised to at least Require.
                if (context.Tokens is null)
                    throw new MigrationException($"environment '{environment.Name}': {entraKind} needs a token source, but none was supplied.");
                builder.Password = (await context.Tokens.GetTokenAsync(new[] { EntraScope }, cancellationToken).ConfigureAwait(false)).Token;
                if (builder.SslMode is SslMode.Disable or SslMode.Allow or SslMode.Prefer)
                    builder.SslMode = SslMode.Require;
                break;
        }
        builder.SslMode = environment.Tls.Mode switch
        {
            TlsMode.Disable => SslMode.Disable,
            TlsMode.Optional => SslMode.Prefer,
            TlsMode.Mandatory => environment.Tls.ServerCertificate is null ? SslMode.Require : SslMode.VerifyCA,
            TlsMode.Strict => SslMode.VerifyFull,
            _ => builder.SslMode,
        };
        if (environment.Tls.ServerCertificate is { } certificate)
            builder.RootCertificate = certificate;
        // Names the connection in pg_stat_activity unless the connection string already does.
        if (string.IsNullOrEmpty(builder.ApplicationName))
            builder.ApplicationName = "Badger SQL Migrate";
        foreach ((string key, string value) in environment.ConnectionProperties)
            builder[key] = value;

        string description = $"postgresql://{target.Host}:{target.Port}/{builder.Database}{(context.EndpointOverride is null ? string.Empty : " (via ssh)")}";
        return (builder, description);
    }

    /// <summary>
    /// True when a connection string names a user.
    /// </summary>
    private static bool HasUser(string? connectionString)
    {
        if (connectionString is null)
            return false;
        try { return !string.IsNullOrEmpty(new NpgsqlConnectionStringBuilder(connectionString).Username); }
        catch (ArgumentException) { return false; }
    }

    public static readonly IReadOnlySet<AuthenticationKind> Supported = new HashSet<AuthenticationKind>
    {
        AuthenticationKind.Password, AuthenticationKind.Integrated, AuthenticationKind.Certificate,
        AuthenticationKind.Entra, AuthenticationKind.EntraDefault,
        AuthenticationKind.EntraAzureCli, AuthenticationKind.EntraAzurePowerShell, AuthenticationKind.EntraAzureDeveloperCli,
        AuthenticationKind.EntraManagedIdentity, AuthenticationKind.EntraWorkloadIdentity, AuthenticationKind.EntraInteractive,
        AuthenticationKind.EntraDeviceCode,
        AuthenticationKind.EntraWebAuthenticationBroker, AuthenticationKind.EntraVisualStudio,
        AuthenticationKind.EntraVisualStudioCode,
    };
}

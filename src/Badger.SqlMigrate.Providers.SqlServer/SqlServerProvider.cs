/*
 * Plugs SQL Server into the migration tool's provider contract. The parser, linter, state store,
 * deploy lock, schema inspector, scripter and environment resources are each created once with the
 * provider and reused, while the scratch-database helper is built anew on each read. Environment
 * checks, endpoint lookup and connection creation go through SqlServerConnectionFactory.
 * OpenSessionAsync opens the connection and hands it to a SqlServerSession, together with the
 * fingerprint settings that SqlServerSchemaInspector.CaptureAsync reads back. DescribeAsync needs
 * such an open session, and the formatting helpers produce T-SQL batch separators, comments and
 * bracket-quoted names.
 */
using System.Globalization;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Badger.SqlMigrate.Providers.SqlServer.Scripting;
using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

public sealed class SqlServerProvider : IDatabaseProvider
{
    public const string IdValue = "sqlserver";

    public string Id => IdValue;

    public string DisplayName => "SQL Server / Azure SQL";

    /// <summary>
    /// Claims every member of AuthenticationKind, computed from the enum at construction, so a
    /// member added to the enum counts as supported here without any change to this provider.
    /// </summary>
    public ProviderCapabilities Capabilities { get; } = new()
    {
        TransactionalDdl = true,
        SupportsDeployLock = true,
        SupportsSchemaFingerprint = true,
        SupportedAuthentication = Enum.GetValues<AuthenticationKind>().ToHashSet()
    };

    public IScriptParser Parser { get; } = new TSqlBatchParser();

    public IScriptLinter Linter { get; } = new TSqlLinter();

    public IStateStore StateStore { get; } = new SqlServerStateStore();

    public IDeployLock Lock { get; } = new SqlServerDeployLock();

    public ISchemaInspector Schema { get; } = new SqlServerSchemaInspector();

    public ISchemaScripter Scripter { get; } = new SqlServerScripter();

    public IEnvironmentResources Resources { get; } = new SqlServerEnvironmentResources();

    /// <summary>
    /// Expression-bodied, so each read constructs a new SqlServerScratchDatabases bound to this
    /// provider, and two reads give two distinct objects.
    /// </summary>
    public IScratchDatabases ScratchDatabases => new SqlServerScratchDatabases(this);

    /// <summary>T-SQL scripts have no include mechanism here.</summary>
    public IScriptIncludes? Includes => null;

    public string DefaultSchema => "dbo";

    /// <summary>Registers a key-store provider for Always Encrypted column masters.</summary>
    public static void RegisterKeyStoreProvider(string name, SqlColumnEncryptionKeyStoreProvider provider) =>
        KeyStoreProviders.Register(name, provider);

    /// <summary>Configuration problems of the environment, from the connection settings and the resources.</summary>
    public IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment) =>
        SqlServerConnectionFactory.Validate(environment).Concat(Resources.Validate(environment)).ToArray();

    /// <summary>The server endpoint the environment points at.</summary>
    public Endpoint? ResolveEndpoint(DeploymentEnvironment environment) =>
        SqlServerConnectionFactory.ResolveEndpoint(environment);

    /// <summary>The configured database name, whether from the environment field or the connection string.</summary>
    public string? ResolveDatabaseName(DeploymentEnvironment environment)
    {
        // Order of precedence: a non-blank Database field, then an Initial Catalog or Database
        // connection property, then the catalog parsed from the connection string, which can be
        // empty. The result is null only when none of these exists. For example, a blank Database
        // with the property Database=Sales gives Sales even if the connection string names another
        // catalog.
        if (!string.IsNullOrWhiteSpace(environment.Database)) return environment.Database;
        return environment.ConnectionProperties.TryGetValue("Initial Catalog", out var catalog)
            || environment.ConnectionProperties.TryGetValue("Database", out catalog)
            ? catalog
            : environment.ConnectionString is null
                ? null
                : new SqlConnectionStringBuilder(environment.ConnectionString).InitialCatalog;
    }

    public async Task<IDatabaseSession> OpenSessionAsync(
        DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken)
    {
        var fingerprint = SchemaFingerprintSettings.From(environment);
        // Create returns the connection not yet opened, a description used in messages and by the
        // session, and the key stores the session carries.
        var (connection, description, keyStores) = SqlServerConnectionFactory.Create(environment, context);
        try
        {
            // Only a SqlException is wrapped; any other failure, including cancellation,
            // propagates once the connection is disposed.
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            // Both handlers dispose before rethrowing, because the session takes ownership of the
            // connection only after a successful open; without this, a failed open would leave the
            // connection undisposed.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new MigrationException($"Could not connect to {description}: {ex.Message}", ex);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return new SqlServerSession(connection, description, keyStores) { Fingerprint = fingerprint };
    }

    public async Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(
        IDatabaseSession session, CancellationToken cancellationToken)
    {
        // The outer SELECT has no FROM, so it yields exactly one row and index 0 always exists.
        // The two subqueries look up the current connection through @@SPID and may come back NULL,
        // which the result below reports as unknown.
        var row = (await session.QueryAsync(
            """
            SELECT
                CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS version,
                CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS edition,
                CAST(SERVERPROPERTY('EngineEdition') AS int) AS engine_edition,
                SUSER_SNAME() AS login,
                DB_NAME() AS [database],
                (SELECT encrypt_option FROM sys.dm_exec_connections WHERE session_id = @@SPID) AS encrypted,
                (SELECT auth_scheme FROM sys.dm_exec_connections WHERE session_id = @@SPID) AS auth_scheme
            """,
            null, cancellationToken).ConfigureAwait(false))[0];

        // Only EngineEdition values 5, 8 and 9 get an Azure label, and every other value falls to
        // SQL Server. The server entry then reads like Azure SQL Managed Instance followed by the
        // version and the edition in parentheses.
        var engine = Convert.ToInt32(row["engine_edition"], CultureInfo.InvariantCulture) switch
        {
            5 => "Azure SQL Database",
            8 => "Azure SQL Managed Instance",
            9 => "Azure SQL Edge",
            _ => "SQL Server"
        };
        return new[]
        {
            new KeyValuePair<string, string>("server", $"{engine} {row["version"]} ({row["edition"]})"),
            new KeyValuePair<string, string>("login", Convert.ToString(row["login"], CultureInfo.InvariantCulture) ?? string.Empty),
            new KeyValuePair<string, string>("database", Convert.ToString(row["database"], CultureInfo.InvariantCulture) ?? string.Empty),
            new KeyValuePair<string, string>("encrypted", row["encrypted"] is null or DBNull ? "unknown" : Convert.ToString(row["encrypted"], CultureInfo.InvariantCulture)!),
            new KeyValuePair<string, string>("auth scheme", row["auth_scheme"] is null or DBNull ? "unknown" : Convert.ToString(row["auth_scheme"], CultureInfo.InvariantCulture)!)
        };
    }

    public string FormatBatchSeparator() => "GO";

    public string FormatComment(string text) => "-- " + text;

    /// <summary>
    /// Doubles each closing bracket, so a]b becomes [a]]b].
    /// </summary>
    public string QuoteIdentifier(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
}

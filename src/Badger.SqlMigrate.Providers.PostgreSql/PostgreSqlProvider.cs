/*
 * Connects the tool's provider interface to PostgreSQL through Npgsql. One instance creates its
 * parser, linter, state store, lock, schema inspector, includes handler and scratch databases
 * once, and reuses them. PostgreSqlConnectionFactory validates the environment, resolves its
 * endpoint and database name, and builds the connection string. OpenSessionAsync opens the
 * connection and hands it to a PostgreSqlSession that carries the fingerprint settings and command
 * timeout, which the schema inspector reads later. DescribeAsync and the formatting members report
 * the server and produce PostgreSQL-dialect text.
 */
using System.Net.Sockets;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Npgsql;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>PostgreSQL through Npgsql.</summary>
public sealed class PostgreSqlProvider : IDatabaseProvider
{
    public const string IdValue = "postgresql";

    /// <summary>
    /// The scratch-database helper receives this provider, so it is the only member built in the
    /// constructor body.
    /// </summary>
    public PostgreSqlProvider() => ScratchDatabases = new PostgreSqlScratchDatabases(this);

    public string Id => IdValue;

    public string DisplayName => "PostgreSQL";

    public ProviderCapabilities Capabilities { get; } = new()
    {
        TransactionalDdl = true,
        SupportsDeployLock = true,
        SupportsSchemaFingerprint = true,
        SupportedAuthentication = PostgreSqlConnectionFactory.Supported,
    };

    public IScriptParser Parser { get; } = new PostgreSqlStatementSplitter();

    public IScriptLinter Linter { get; } = new PostgreSqlLinter();

    public IStateStore StateStore { get; } = new PostgreSqlStateStore();

    public IDeployLock Lock { get; } = new PostgreSqlDeployLock();

    public ISchemaInspector Schema { get; } = new PostgreSqlSchemaInspector();

    /// <summary>PostgreSQL has no schema scripter yet.</summary>
    public ISchemaScripter? Scripter => null;

    public IEnvironmentResources? Resources => null;

    public IScratchDatabases? ScratchDatabases { get; }

    public IScriptIncludes? Includes { get; } = new PostgreSqlIncludes();

    public string DefaultSchema => "public";

    public IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment) => PostgreSqlConnectionFactory.Validate(environment);

    public Endpoint? ResolveEndpoint(DeploymentEnvironment environment) => PostgreSqlConnectionFactory.ResolveEndpoint(environment);

    public string? ResolveDatabaseName(DeploymentEnvironment environment) => PostgreSqlConnectionFactory.ResolveDatabaseName(environment);

    public async Task<IDatabaseSession> OpenSessionAsync(DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken)
    {
        // Read from the environment before connecting, and attached to the session for
        // CaptureAsync to use.
        var fingerprint = PostgreSqlFingerprintSettings.From(environment);
        var (builder, description) = await PostgreSqlConnectionFactory.BuildAsync(environment, context, cancellationToken).ConfigureAwait(false);
        // On every failure below, the connection is disposed before the exception leaves. On
        // success it is owned by the returned session.
        var connection = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is NpgsqlException or SocketException or TimeoutException)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            // Npgsql's own message for a network failure ("Failed to connect to ...") hides the reason in the inner exception.
            var message = exception is PostgresException || exception.InnerException is null
                ? exception.Message
                : $"{exception.Message} ({exception.InnerException.Message})";
            throw new MigrationException($"Could not connect to {description}: {message}", exception);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return new PostgreSqlSession(connection, description)
        {
            Fingerprint = fingerprint,
            CommandTimeout = environment.CommandTimeoutSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
        };
    }

    public async Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(IDatabaseSession session, CancellationToken cancellationToken)
    {
        // The LEFT JOIN onto a one-row subquery always returns exactly one row, so [0] exists even
        // when pg_stat_ssl has no row for this backend. In that case ssl is null and tls reads
        // "no".
        var row = (await session.QueryAsync(
            """
            SELECT current_setting('server_version') AS version, current_user AS "user", current_database() AS database,
                   s.ssl, s.version AS tls_version
            FROM (SELECT 1) AS one
            LEFT JOIN pg_stat_ssl s ON s.pid = pg_backend_pid()
            """,
            null, cancellationToken).ConfigureAwait(false))[0];
        return
        [
            new("server", $"PostgreSQL {row["version"]}"),
            new("user", row["user"] as string ?? string.Empty),
            new("database", row["database"] as string ?? string.Empty),
            new("tls", row["ssl"] is true ? $"yes ({row["tls_version"]})" : "no"),
        ];
    }

    /// <summary>
    /// Returns no separator text, so nothing is inserted between statements.
    /// </summary>
    public string FormatBatchSeparator() => string.Empty;

    public string FormatComment(string text) => "-- " + text;

    /// <summary>
    /// Embedded double quotes are doubled, so my"t becomes "my""t".
    /// </summary>
    public string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

/*
 * Creates a throwaway database on the environment's server and hands back a session on it. It
 * opens a session on master, issues CREATE DATABASE under a generated name, then opens a second
 * session on the new database with the same connection settings. The returned object owns both
 * sessions. Disposing it closes the scratch session, drops the database through master unless keep
 * was set, and then closes master. If creation fails partway, the new database is dropped (unless
 * kept) and master is closed before the error is rethrown.
 */
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>Empty databases created through <c>master</c> on the environment's server.</summary>
public sealed class SqlServerScratchDatabases : IScratchDatabases
{
    private const string DropSql = """
        DECLARE @quoted nvarchar(300) = QUOTENAME(@name);
        DECLARE @sql nvarchar(max);
        -- Pooled connections may still sit in the database; Azure SQL Database has no SINGLE_USER.
        IF CAST(SERVERPROPERTY('EngineEdition') AS int) <> 5
        BEGIN
            SET @sql = N'ALTER DATABASE ' + @quoted + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE';
            EXEC (@sql);
        END;
        SET @sql = N'DROP DATABASE ' + @quoted;
        EXEC (@sql);
        """;

    private readonly SqlServerProvider provider;

    public SqlServerScratchDatabases(SqlServerProvider provider) => this.provider = provider;

    public async Task<IScratchDatabase> CreateAsync(DeploymentEnvironment environment, SessionContext context, bool keep, CancellationToken cancellationToken)
    {
        // A database named in connectionProperties would override the Database field, so it goes.
        var properties = environment.ConnectionProperties
            .Where(kv => !kv.Key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) && !kv.Key.Equals("Database", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // Adds the first eight hex digits of a new GUID, giving a 19-character name such as
        // bsm_shadow_3f2a9c1d.
        string name = "bsm_shadow_" + Guid.NewGuid().ToString("N")[..8];
        var parameters = new Dictionary<string, object?> { ["name"] = name };

        // The master session stays open for the scratch database's whole life because the drop at
        // disposal runs through it.
        var master = await provider.OpenSessionAsync(environment with { Database = "master", ConnectionProperties = properties }, context, cancellationToken).ConfigureAwait(false);
        try
        {
            // DDL cannot take the name as a parameter, so it is quoted into dynamic SQL.
            await master.ExecuteAsync("DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name); EXEC (@sql);", parameters, cancellationToken).ConfigureAwait(false);
            var scratchEnvironment = environment with { Database = name, ConnectionProperties = properties };
            try
            {
                var session = await provider.OpenSessionAsync(scratchEnvironment, context, cancellationToken).ConfigureAwait(false);
                // Ownership of master passes to ScratchDatabase here, so the outer catch does not
                // close it. A null drop-parameter set means the database survives disposal.
                return new ScratchDatabase(scratchEnvironment, session, master, keep ? null : parameters);
            }
            catch
            {
                // Uses CancellationToken.None so cleanup still runs when cancellation caused the
                // failure. If the drop itself throws, that exception replaces the original one.
                if (!keep) await master.ExecuteAsync(DropSql, parameters, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
        catch
        {
            // Runs only on failure; on success master belongs to the returned ScratchDatabase.
            await master.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private sealed class ScratchDatabase : IScratchDatabase
    {
        private readonly IDatabaseSession master;
        private readonly Dictionary<string, object?>? dropParameters;

        public ScratchDatabase(DeploymentEnvironment environment, IDatabaseSession session, IDatabaseSession master, Dictionary<string, object?>? dropParameters)
        {
            Environment = environment;
            Session = session;
            this.master = master;
            this.dropParameters = dropParameters;
        }

        public DeploymentEnvironment Environment { get; }

        public IDatabaseSession Session { get; }

        public async ValueTask DisposeAsync()
        {
            // The await using closes master even when disposing the session or the drop throws.
            await using (master.ConfigureAwait(false))
            {
                // The scratch session is closed before the drop so its own connection is released
                // first.
                await Session.DisposeAsync().ConfigureAwait(false);
                if (dropParameters is not null)
                    await master.ExecuteAsync(DropSql, dropParameters, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}

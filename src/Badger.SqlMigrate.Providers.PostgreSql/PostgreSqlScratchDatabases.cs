using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Npgsql;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>Empty databases made on an environment's server, e.g. the shadow of <c>add --from-diff</c>.</summary>
public sealed class PostgreSqlScratchDatabases : IScratchDatabases
{
    private readonly PostgreSqlProvider provider;

    public PostgreSqlScratchDatabases(PostgreSqlProvider provider) => this.provider = provider;

    public async Task<IScratchDatabase> CreateAsync(DeploymentEnvironment environment, SessionContext context, bool keep, CancellationToken cancellationToken)
    {
        var server = environment with { Database = provider.ResolveDatabaseName(environment) ?? "postgres" };
        var admin = await provider.OpenSessionAsync(server, context, cancellationToken).ConfigureAwait(false);
        var name = "bsm_shadow_" + Guid.NewGuid().ToString("N")[..8];
        var quoted = provider.QuoteIdentifier(name);
        try
        {
            await admin.ExecuteAsync($"CREATE DATABASE {quoted}", null, cancellationToken).ConfigureAwait(false);
        }
        catch (PostgresException exception)
        {
            await admin.DisposeAsync().ConfigureAwait(false);
            throw new MigrationException($"Could not create a scratch database on {admin.Description}: {exception.MessageText}", exception);
        }

        var scratch = environment with
        {
            Database = name,
            ConnectionString = environment.ConnectionString is { } text ? WithoutDatabase(text) : null,
            ConnectionProperties = environment.ConnectionProperties
                .Where(p => !p.Key.Equals("Database", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase),
        };
        IDatabaseSession session;
        try
        {
            session = await provider.OpenSessionAsync(scratch, context, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await Drop(admin, quoted, keep).ConfigureAwait(false);
            throw;
        }
        return new ScratchDatabase(scratch, session, admin, quoted, keep);
    }

    private static string WithoutDatabase(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        builder.Remove("Database");
        return builder.ConnectionString;
    }

    private static async Task Drop(IDatabaseSession admin, string quoted, bool keep)
    {
        await using (admin)
        {
            // FORCE ends the pooled connections Npgsql may still hold to the database.
            if (!keep) await admin.ExecuteAsync($"DROP DATABASE IF EXISTS {quoted} WITH (FORCE)", null, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private sealed class ScratchDatabase(DeploymentEnvironment environment, IDatabaseSession session, IDatabaseSession admin, string quoted, bool keep) : IScratchDatabase
    {
        public DeploymentEnvironment Environment => environment;

        public IDatabaseSession Session => session;

        public async ValueTask DisposeAsync()
        {
            await session.DisposeAsync().ConfigureAwait(false);
            await Drop(admin, quoted, keep).ConfigureAwait(false);
        }
    }
}

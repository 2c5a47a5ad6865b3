using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <remarks>
/// A session-level advisory lock keyed on the state schema, polled until it is
/// acquired or the timeout has passed.
/// </remarks>
public sealed class PostgreSqlDeployLock : IDeployLock
{
    public async Task<IAsyncDisposable> AcquireAsync(IDatabaseSession session, string stateSchema, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        string key = "bsm:" + stateSchema;
        var parameters = new Dictionary<string, object?> { ["key"] = key };
        DateTime deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
                "SELECT pg_try_advisory_lock(hashtextextended(@key, 0)) AS acquired;",
                parameters, cancellationToken).ConfigureAwait(false);
            if (rows[0]["acquired"] is true) return new Releaser(session, parameters);

            if (DateTime.UtcNow >= deadline)
            {
                throw new MigrationException(
                    $"Timed out after {timeout.TotalSeconds:0}s waiting for the deploy lock '{key}'. " +
                    "Another bsm deploy is running against this database.");
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class Releaser : IAsyncDisposable
    {
        private readonly IDatabaseSession session;
        private readonly Dictionary<string, object?> parameters;

        public Releaser(IDatabaseSession session, Dictionary<string, object?> parameters)
        {
            this.session = session;
            this.parameters = parameters;
        }

        public async ValueTask DisposeAsync()
        {
            await session.ExecuteAsync(
                "SELECT pg_advisory_unlock(hashtextextended(@key, 0));",
                parameters, CancellationToken.None).ConfigureAwait(false);
        }
    }
}

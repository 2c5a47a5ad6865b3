using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <remarks>A session-owned application lock keyed on the state schema; the server waits up to the timeout.</remarks>
public sealed class SqlServerDeployLock : IDeployLock
{
    public async Task<IAsyncDisposable> AcquireAsync(IDatabaseSession session, string stateSchema, TimeSpan timeout, CancellationToken cancellationToken)
    {
        string key = "bsm:" + stateSchema;
        var parameters = new Dictionary<string, object?>
        {
            ["resource"] = key,
            ["timeout"] = (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds),
        };
        // The command must outlast the server-side wait, or it would time out before the lock does.
        TimeSpan? previous = session.CommandTimeout;
        session.CommandTimeout = timeout + TimeSpan.FromSeconds(30);
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows;
        try
        {
            rows = await session.QueryAsync(
                """
                DECLARE @result int;
                EXEC @result = sp_getapplock @Resource = @resource, @LockMode = N'Exclusive', @LockOwner = N'Session', @LockTimeout = @timeout;
                SELECT @result AS result;
                """,
                parameters, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            session.CommandTimeout = previous;
        }

        int result = Convert.ToInt32(rows[0]["result"], System.Globalization.CultureInfo.InvariantCulture);
        if (result < 0)
        {
            throw new MigrationException(result == -1
                ? $"Timed out after {timeout.TotalSeconds:0}s waiting for the deploy lock '{key}'. Another bsm deploy is running against this database."
                : $"Could not take the deploy lock '{key}' (sp_getapplock returned {result}).");
        }
        return new Releaser(session, parameters);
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

        public async ValueTask DisposeAsync() =>
            await session.ExecuteAsync(
                "EXEC sp_releaseapplock @Resource = @resource, @LockOwner = N'Session';",
                parameters, CancellationToken.None).ConfigureAwait(false);
    }
}

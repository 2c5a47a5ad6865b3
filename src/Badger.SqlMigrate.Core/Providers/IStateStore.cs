using Badger.SqlMigrate.Core.Engine;

namespace Badger.SqlMigrate.Core.Providers;

/// <summary>The journal in an environment's state schema. Reads of a journal that does not exist yet return nothing.</summary>
public interface IStateStore
{
    Task EnsureCreatedAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    Task<bool> ExistsAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    /// <summary>Applied changes in the order they were applied.</summary>
    Task<IReadOnlyList<AppliedChange>> GetChangesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    Task AddChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken);

    /// <summary>Replaces the row of the change with the same name.</summary>
    Task UpdateChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken);

    Task RemoveChangeAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken);

    Task<IReadOnlyList<AppliedRepeatable>> GetRepeatablesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    /// <summary>Inserts or replaces the repeatable with the same name.</summary>
    Task SaveRepeatableAsync(IDatabaseSession session, string schema, AppliedRepeatable repeatable, CancellationToken cancellationToken);

    Task AddEventAsync(IDatabaseSession session, string schema, MigrationEvent migrationEvent, CancellationToken cancellationToken);

    /// <summary>The newest events first.</summary>
    Task<IReadOnlyList<MigrationEvent>> GetEventsAsync(IDatabaseSession session, string schema, int limit, CancellationToken cancellationToken);

    Task<string?> GetPropertyAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken);

    Task SetPropertyAsync(IDatabaseSession session, string schema, string name, string value, CancellationToken cancellationToken);
}

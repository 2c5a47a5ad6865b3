using Badger.SqlMigrate.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

public sealed class SqlServerSession : IDatabaseSession
{
    public SqlServerSession(SqlConnection connection, string description, IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> keyStores) => throw new NotImplementedException();

    public SchemaFingerprintSettings? Fingerprint { get; init; }

    public event Action<string>? Message;

    public string Description => throw new NotImplementedException();

    public bool InTransaction => throw new NotImplementedException();

    public TimeSpan? CommandTimeout { get; set; }

    public Task BeginTransactionAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task CommitAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task RollbackAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken) => throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}

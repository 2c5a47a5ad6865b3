/*
 * Wraps one SqlConnection as an IDatabaseSession. At most one transaction is tracked at a time,
 * and CreateCommand attaches it to every command, so ExecuteAsync and QueryAsync run inside
 * whatever transaction is open. Commit, rollback and disposal all clear it through
 * EndTransactionAsync. Server informational messages are forwarded through the Message event.
 * Query results are read fully into case-insensitive dictionaries before they are returned.
 */
using System.Data;
using Badger.SqlMigrate.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>An open SqlClient connection; every command joins the current transaction.</summary>
public sealed class SqlServerSession : IDatabaseSession
{
    private readonly SqlConnection connection;
    /// <summary>
    /// Null when no transaction is open; BeginTransactionAsync sets it and EndTransactionAsync
    /// clears it.
    /// </summary>
    private SqlTransaction? transaction;

    public SqlServerSession(SqlConnection connection, string description, IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> keyStores)
    {
        this.connection = connection;
        Description = description;
        KeyStores = keyStores;
        // Registers the key store providers on this connection only, copying them into a fresh
        // dictionary because the registration method takes a mutable dictionary.
        if (keyStores.Count > 0)
            connection.RegisterColumnEncryptionKeyStoreProvidersOnConnection(keyStores.ToDictionary(kv => kv.Key, kv => kv.Value));
        // Each SqlError carried by one InfoMessage event becomes a separate Message call. With no
        // subscribers, messages are dropped.
        connection.InfoMessage += (_, e) =>
        {
            foreach (SqlError error in e.Errors) Message?.Invoke(error.Message);
        };
    }

    public SchemaFingerprintSettings? Fingerprint { get; init; }

    public event Action<string>? Message;

    public string Description { get; }

    public bool InTransaction => transaction is not null;

    public TimeSpan? CommandTimeout { get; set; }

    internal IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> KeyStores { get; }

    /// <summary>
    /// The cast is needed because the base DbConnection method returns a DbTransaction.
    /// </summary>
    public async Task BeginTransactionAsync(CancellationToken cancellationToken) =>
        transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        // Committing with no open transaction does nothing.
        if (transaction is null) return;
        // The finally clears the field even when the commit throws, so InTransaction turns false
        // and later commands run outside any transaction.
        try { await transaction.CommitAsync(cancellationToken).ConfigureAwait(false); }
        finally { await EndTransactionAsync().ConfigureAwait(false); }
    }

    public async Task RollbackAsync(CancellationToken cancellationToken)
    {
        if (transaction is null) return;
        try
        {
            // A severe error may already have rolled the transaction back on the server, leaving it without a connection.
            if (transaction.Connection is not null)
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { await EndTransactionAsync().ConfigureAwait(false); }
    }

    public async Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        var command = CreateCommand(sql, parameters);
        await using (command.ConfigureAwait(false))
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        var command = CreateCommand(sql, parameters);
        await using (command.ConfigureAwait(false))
        {
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // With duplicate column names the later column overwrites the earlier one.
                    // DBNull values become null.
                    var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
            }
        }
        return rows;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing an uncommitted SqlTransaction rolls it back, so disposal discards pending work
        // before the connection closes.
        await EndTransactionAsync().ConfigureAwait(false);
        await connection.DisposeAsync().ConfigureAwait(false);
    }

    private SqlCommand CreateCommand(string sql, IReadOnlyDictionary<string, object?>? parameters)
    {
        var command = new SqlCommand(sql, connection, transaction);
        if (CommandTimeout is { } timeout)
            command.CommandTimeout = (int)Math.Min(int.MaxValue, Math.Ceiling(timeout.TotalSeconds));
        // Null parameters means no parameters. Callers pass bare names, and "@" is prefixed here.
        foreach ((string name, object? value) in parameters ?? new Dictionary<string, object?>())
        {
            // Null values are sent as DBNull.
            var parameter = command.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
            // SqlClient would send a DateTime as datetime, which loses precision and cannot hold dates before 1753.
            if (value is DateTime) parameter.SqlDbType = SqlDbType.DateTime2;
        }
        return command;
    }

    private async ValueTask EndTransactionAsync()
    {
        if (transaction is null) return;
        await transaction.DisposeAsync().ConfigureAwait(false);
        transaction = null;
    }
}

using System.Globalization;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Engine;

/// <summary>
/// The journal's tables and queries, shared by every provider; a provider's store supplies only its
/// SQL dialect: identifier quoting, column types and the few statements that differ.
/// </summary>
public abstract class JournalStateStore : IStateStore
{
    protected abstract string QuoteName(string name);

    /// <summary>Creates the schema named by @schema when missing.</summary>
    protected abstract string CreateSchemaSql(string schema);

    /// <summary>Creates the table when missing; @table holds its qualified name.</summary>
    protected abstract string CreateTableSql(string table, string columns);

    /// <summary>Column types: short text, long text, UTC time, boolean, and an identity key.</summary>
    protected abstract string ShortText { get; }

    protected abstract string LongText { get; }

    protected abstract string Timestamp { get; }

    protected abstract string Boolean { get; }

    protected abstract string Identity { get; }

    /// <summary>A query of the newest @limit rows: the select list, the table and the order.</summary>
    protected abstract string NewestSql(string columns, string table, string orderBy);

    private string Table(string schema, string name) => QuoteName(schema) + "." + QuoteName(name);

    public async Task EnsureCreatedAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        await session.ExecuteAsync(CreateSchemaSql(schema), new Dictionary<string, object?> { ["schema"] = schema }, cancellationToken).ConfigureAwait(false);
        var tables = new (string Name, string Columns)[]
        {
            ("changes", $"name {ShortText} NOT NULL PRIMARY KEY, seq bigint NOT NULL, chain_id {ShortText} NOT NULL, script_hash {ShortText} NOT NULL, " +
                        $"deploy_hash {ShortText} NULL, revert_hash {ShortText} NULL, verify_hash {ShortText} NULL, revert_script {LongText} NULL, revert_source {LongText} NULL, " +
                        $"flags int NOT NULL, deployed_at {Timestamp} NOT NULL, deployed_by {ShortText} NOT NULL, out_of_order {Boolean} NOT NULL, baselined {Boolean} NOT NULL"),
            ("repeatables", $"name {ShortText} NOT NULL PRIMARY KEY, hash {ShortText} NOT NULL, text {LongText} NOT NULL, previous_text {LongText} NULL, applied_at {Timestamp} NOT NULL, applied_by {ShortText} NOT NULL"),
            ("events", $"id {Identity} PRIMARY KEY, kind {ShortText} NOT NULL, at {Timestamp} NOT NULL, name {ShortText} NOT NULL, actor {ShortText} NOT NULL, host {ShortText} NOT NULL, message {LongText} NULL"),
            ("properties", $"name {ShortText} NOT NULL PRIMARY KEY, value {LongText} NOT NULL, updated_at {Timestamp} NOT NULL"),
        };
        foreach (var (name, columns) in tables)
        {
            var table = Table(schema, name);
            await session.ExecuteAsync(CreateTableSql(table, columns), new Dictionary<string, object?> { ["table"] = table }, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<bool> ExistsAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync(
            "SELECT table_name FROM information_schema.tables WHERE table_schema = @schema AND table_name = @table",
            new Dictionary<string, object?> { ["schema"] = schema, ["table"] = "properties" }, cancellationToken).ConfigureAwait(false);
        return rows.Count > 0;
    }

    public async Task<IReadOnlyList<AppliedChange>> GetChangesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        if (!await ExistsAsync(session, schema, cancellationToken).ConfigureAwait(false)) return [];
        var rows = await session.QueryAsync($"SELECT * FROM {Table(schema, "changes")} ORDER BY seq", null, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => new AppliedChange
        {
            Name = (string)r["name"]!,
            Sequence = Convert.ToInt64(r["seq"], CultureInfo.InvariantCulture),
            ChainId = (string)r["chain_id"]!,
            ScriptHash = (string)r["script_hash"]!,
            DeployHash = r["deploy_hash"] as string,
            RevertHash = r["revert_hash"] as string,
            VerifyHash = r["verify_hash"] as string,
            RevertScript = r["revert_script"] as string,
            RevertSource = r["revert_source"] as string,
            Flags = (ChangeFlags)Convert.ToInt32(r["flags"], CultureInfo.InvariantCulture),
            DeployedAtUtc = Utc(r["deployed_at"]),
            DeployedBy = (string)r["deployed_by"]!,
            AppliedOutOfOrder = Convert.ToBoolean(r["out_of_order"], CultureInfo.InvariantCulture),
            Baselined = Convert.ToBoolean(r["baselined"], CultureInfo.InvariantCulture),
        }).ToList();
    }

    public Task AddChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"INSERT INTO {Table(schema, "changes")} (name, seq, chain_id, script_hash, deploy_hash, revert_hash, verify_hash, revert_script, revert_source, flags, deployed_at, deployed_by, out_of_order, baselined) " +
            "VALUES (@name, @seq, @chain_id, @script_hash, @deploy_hash, @revert_hash, @verify_hash, @revert_script, @revert_source, @flags, @deployed_at, @deployed_by, @out_of_order, @baselined)",
            ChangeParameters(change), cancellationToken);

    public Task UpdateChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"UPDATE {Table(schema, "changes")} SET seq = @seq, chain_id = @chain_id, script_hash = @script_hash, deploy_hash = @deploy_hash, revert_hash = @revert_hash, " +
            "verify_hash = @verify_hash, revert_script = @revert_script, revert_source = @revert_source, flags = @flags, deployed_at = @deployed_at, deployed_by = @deployed_by, " +
            "out_of_order = @out_of_order, baselined = @baselined WHERE name = @name",
            ChangeParameters(change), cancellationToken);

    public Task RemoveChangeAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken) =>
        session.ExecuteAsync($"DELETE FROM {Table(schema, "changes")} WHERE name = @name", new Dictionary<string, object?> { ["name"] = name }, cancellationToken);

    public async Task<IReadOnlyList<AppliedRepeatable>> GetRepeatablesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        if (!await ExistsAsync(session, schema, cancellationToken).ConfigureAwait(false)) return [];
        var rows = await session.QueryAsync($"SELECT * FROM {Table(schema, "repeatables")} ORDER BY name", null, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => new AppliedRepeatable((string)r["name"]!, (string)r["hash"]!, (string)r["text"]!, r["previous_text"] as string, Utc(r["applied_at"]), (string)r["applied_by"]!)).ToList();
    }

    public async Task SaveRepeatableAsync(IDatabaseSession session, string schema, AppliedRepeatable repeatable, CancellationToken cancellationToken)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["name"] = repeatable.Name, ["hash"] = repeatable.Hash, ["text"] = repeatable.Text, ["previous_text"] = repeatable.PreviousText,
            ["applied_at"] = repeatable.AppliedAtUtc, ["applied_by"] = repeatable.AppliedBy,
        };
        await session.ExecuteAsync($"DELETE FROM {Table(schema, "repeatables")} WHERE name = @name", parameters, cancellationToken).ConfigureAwait(false);
        await session.ExecuteAsync(
            $"INSERT INTO {Table(schema, "repeatables")} (name, hash, text, previous_text, applied_at, applied_by) VALUES (@name, @hash, @text, @previous_text, @applied_at, @applied_by)",
            parameters, cancellationToken).ConfigureAwait(false);
    }

    public Task AddEventAsync(IDatabaseSession session, string schema, MigrationEvent migrationEvent, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"INSERT INTO {Table(schema, "events")} (kind, at, name, actor, host, message) VALUES (@kind, @at, @name, @actor, @host, @message)",
            new Dictionary<string, object?>
            {
                ["kind"] = migrationEvent.Kind.ToString(), ["at"] = migrationEvent.AtUtc, ["name"] = migrationEvent.Name,
                ["actor"] = migrationEvent.Actor, ["host"] = migrationEvent.Host, ["message"] = migrationEvent.Message,
            },
            cancellationToken);

    public async Task<IReadOnlyList<MigrationEvent>> GetEventsAsync(IDatabaseSession session, string schema, int limit, CancellationToken cancellationToken)
    {
        if (!await ExistsAsync(session, schema, cancellationToken).ConfigureAwait(false)) return [];
        var rows = await session.QueryAsync(NewestSql("kind, at, name, actor, host, message", Table(schema, "events"), "id DESC"),
            new Dictionary<string, object?> { ["limit"] = limit }, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => new MigrationEvent(Enum.Parse<MigrationEventKind>((string)r["kind"]!), Utc(r["at"]), (string)r["name"]!, (string)r["actor"]!, (string)r["host"]!, r["message"] as string)).ToList();
    }

    public async Task<string?> GetPropertyAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken)
    {
        if (!await ExistsAsync(session, schema, cancellationToken).ConfigureAwait(false)) return null;
        var rows = await session.QueryAsync($"SELECT value FROM {Table(schema, "properties")} WHERE name = @name",
            new Dictionary<string, object?> { ["name"] = name }, cancellationToken).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0]["value"] as string;
    }

    public async Task SetPropertyAsync(IDatabaseSession session, string schema, string name, string value, CancellationToken cancellationToken)
    {
        var parameters = new Dictionary<string, object?> { ["name"] = name, ["value"] = value, ["updated_at"] = DateTime.UtcNow };
        await session.ExecuteAsync($"DELETE FROM {Table(schema, "properties")} WHERE name = @name", parameters, cancellationToken).ConfigureAwait(false);
        await session.ExecuteAsync($"INSERT INTO {Table(schema, "properties")} (name, value, updated_at) VALUES (@name, @value, @updated_at)", parameters, cancellationToken).ConfigureAwait(false);
    }

    private static Dictionary<string, object?> ChangeParameters(AppliedChange change) => new()
    {
        ["name"] = change.Name, ["seq"] = change.Sequence, ["chain_id"] = change.ChainId, ["script_hash"] = change.ScriptHash,
        ["deploy_hash"] = change.DeployHash, ["revert_hash"] = change.RevertHash, ["verify_hash"] = change.VerifyHash,
        ["revert_script"] = change.RevertScript, ["revert_source"] = change.RevertSource, ["flags"] = (int)change.Flags,
        ["deployed_at"] = DateTime.SpecifyKind(change.DeployedAtUtc, DateTimeKind.Utc), ["deployed_by"] = change.DeployedBy,
        ["out_of_order"] = change.AppliedOutOfOrder, ["baselined"] = change.Baselined,
    };

    // Some drivers hand back an unspecified kind for a UTC column.
    private static DateTime Utc(object? value) => value switch
    {
        DateTime d => DateTime.SpecifyKind(d, DateTimeKind.Utc),
        DateTimeOffset o => o.UtcDateTime,
        _ => default,
    };
}

using Badger.SqlMigrate.Core.Engine;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>The journal in PostgreSQL's dialect.</summary>
public sealed class PostgreSqlStateStore : JournalStateStore
{
    protected override string ShortText => "varchar(256)";

    protected override string LongText => "text";

    protected override string Timestamp => "timestamptz";

    protected override string Boolean => "boolean";

    protected override string Identity => "bigint GENERATED ALWAYS AS IDENTITY";

    protected override string QuoteName(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // Without the SET, every deploy would report "already exists, skipping" notices as server messages.
    protected override string CreateSchemaSql(string schema) =>
        $"SET client_min_messages = warning; CREATE SCHEMA IF NOT EXISTS {QuoteName(schema)}; RESET client_min_messages;";

    protected override string CreateTableSql(string table, string columns) =>
        $"SET client_min_messages = warning; CREATE TABLE IF NOT EXISTS {table} ({columns}); RESET client_min_messages;";

    protected override string NewestSql(string columns, string table, string orderBy) => $"SELECT {columns} FROM {table} ORDER BY {orderBy} LIMIT @limit;";
}

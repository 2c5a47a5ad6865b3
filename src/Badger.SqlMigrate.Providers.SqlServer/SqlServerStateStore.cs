/*
 * Fills in the SQL Server specifics that the JournalStateStore base class requests through
 * overrides: column type names, bracket quoting, and statements that create the schema and table
 * only when missing and read the newest rows.
 */
using Badger.SqlMigrate.Core.Engine;

namespace Badger.SqlMigrate.Providers.SqlServer;

public sealed class SqlServerStateStore : JournalStateStore
{
    protected override string ShortText => "nvarchar(256)";

    protected override string LongText => "nvarchar(max)";

    protected override string Timestamp => "datetime2";

    protected override string Boolean => "bit";

    protected override string Identity => "bigint IDENTITY(1,1)";

    /// <summary>
    /// Closing brackets are doubled, so a]b becomes [a]]b].
    /// </summary>
    protected override string QuoteName(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    // EXEC (...) concatenates only literals and variables, so the quoted name goes through a variable.
    protected override string CreateSchemaSql(string schema) => "IF SCHEMA_ID(@schema) IS NULL BEGIN DECLARE @sql nvarchar(max) = N'CREATE SCHEMA ' + QUOTENAME(@schema); EXEC (@sql); END;";

    protected override string CreateTableSql(string table, string columns) => $"IF OBJECT_ID(@table, N'U') IS NULL CREATE TABLE {table} ({columns});";

    protected override string NewestSql(string columns, string table, string orderBy) => $"SELECT TOP (@limit) {columns} FROM {table} ORDER BY {orderBy};";
}

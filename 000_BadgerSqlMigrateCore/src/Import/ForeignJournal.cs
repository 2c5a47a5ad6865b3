using Badger.SqlMigrate.Core.Project;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Import;

/// <summary>Another tool's journal table read as rows of column name to value.</summary>
public static class ForeignJournal
{
    /// <summary>Every row of the table, found by name without regard to case (tools create it quoted or not).</summary>
    private static async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken)
    {
        var found = await session.QueryAsync(
            "SELECT TABLE_SCHEMA AS s, TABLE_NAME AS t FROM INFORMATION_SCHEMA.TABLES WHERE lower(TABLE_SCHEMA) = lower(@schema) AND lower(TABLE_NAME) = lower(@table)",
            new Dictionary<string, object?> { ["schema"] = schema, ["table"] = table }, cancellationToken).ConfigureAwait(false);
        if (found.Count == 0) throw new MigrationException($"The journal table {schema}.{table} does not exist in this database. Name another with --journal <schema.table>.");
        var rows = await session.QueryAsync($"SELECT * FROM {provider.QuoteIdentifier((string)found[0]["s"]!)}.{provider.QuoteIdentifier((string)found[0]["t"]!)}", null, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(r, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadFlywayAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => throw new NotImplementedException();

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadDbUpAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => throw new NotImplementedException();

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadGrateAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => throw new NotImplementedException();

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadSqitchAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => throw new NotImplementedException();

    public static string? FlywayTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, bool checkChecksums) => throw new NotImplementedException();

    public static IReadOnlyList<string> FlywayRepeatables(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, Func<RepeatableScript, string> render) => throw new NotImplementedException();

    public static string? DbUpTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows) => throw new NotImplementedException();

    public static string? SqitchTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, bool checkHashes) => throw new NotImplementedException();

    public static string? GrateTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, Func<MigrationChange, string>? render) => throw new NotImplementedException();

    public static IReadOnlyList<string> GrateRepeatables(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, Func<RepeatableScript, string> render) => throw new NotImplementedException();
}

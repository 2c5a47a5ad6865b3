using Badger.SqlMigrate.Core.Project;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Import;

/// <summary>Another tool's journal table read as rows of column name to value.</summary>
public static class ForeignJournal
{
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

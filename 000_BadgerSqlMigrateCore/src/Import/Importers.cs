namespace Badger.SqlMigrate.Core.Import;

public sealed record FlywayImportOptions
{
    public required string Path { get; init; }

    public string? ConfigFile { get; init; }

    public IReadOnlyList<string> Locations { get; init; } = [];

    /// <summary>Turns a JDBC URL into environment settings (host, port, database, ...).</summary>
    public required Func<string, IReadOnlyDictionary<string, string>> MapConnection { get; init; }
}

public static class FlywayImporter
{
    public static ImportedProject Import(FlywayImportOptions options) => throw new NotImplementedException();
}

public static class JdbcSqlServer
{
    public static IReadOnlyDictionary<string, string> Map(string url) => throw new NotImplementedException();
}

public static class JdbcPostgreSql
{
    public static IReadOnlyDictionary<string, string> Map(string url) => throw new NotImplementedException();
}

public sealed record DbUpImportOptions
{
    public required string Path { get; init; }

    public bool FileNamesOnly { get; init; }

    public IReadOnlyList<string> RunAlways { get; init; } = [];

    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>();

    public bool VariablesDisabled { get; init; }
}

public static class DbUpImporter
{
    public static ImportedProject Import(DbUpImportOptions options) => throw new NotImplementedException();
}

public sealed record GrateImportOptions
{
    public required string Path { get; init; }

    public IReadOnlyDictionary<string, string> Folders { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> Tokens { get; init; } = new Dictionary<string, string>();

    public IReadOnlyList<string> Environments { get; init; } = [];

    public bool IgnoreDirectoryNames { get; init; }

    public bool TokenReplacementDisabled { get; init; }
}

public static class GrateImporter
{
    public static ImportedProject Import(GrateImportOptions options) => throw new NotImplementedException();
}

public sealed record SqitchImportOptions
{
    public required string Path { get; init; }

    public string? Engine { get; init; }
}

public static class SqitchImporter
{
    public static ImportedProject Import(SqitchImportOptions options) => throw new NotImplementedException();

    public static bool IsPostgres(string? engine) => throw new NotImplementedException();
}

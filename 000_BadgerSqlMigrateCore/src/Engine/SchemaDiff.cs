using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Engine;

public enum SchemaDifferenceKind
{
    Added,
    Removed,
    Changed,
}

public sealed record SchemaDifference(SchemaDifferenceKind Kind, string Key, string? Left, string? Right);

public static class SchemaDiff
{
    /// <summary>Entries only on the right are Added, only on the left Removed, on both with other text Changed; sorted by key.</summary>
    public static IReadOnlyList<SchemaDifference> Compare(IReadOnlyList<SchemaEntry> left, IReadOnlyList<SchemaEntry> right) => throw new NotImplementedException();

    /// <summary>A line diff of two texts: '-' left only, '+' right only, ' ' both.</summary>
    public static IEnumerable<(char Marker, string Text)> Lines(string left, string right) => throw new NotImplementedException();
}

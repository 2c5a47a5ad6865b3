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
    public static IReadOnlyList<SchemaDifference> Compare(IReadOnlyList<SchemaEntry> left, IReadOnlyList<SchemaEntry> right)
    {
        var l = new Dictionary<string, string>(StringComparer.Ordinal);
        var r = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in left) l[entry.Key] = entry.Text;
        foreach (var entry in right) r[entry.Key] = entry.Text;

        var differences = new List<SchemaDifference>();
        foreach (var key in l.Keys.Union(r.Keys).Order(StringComparer.Ordinal))
        {
            var inLeft = l.TryGetValue(key, out var a);
            var inRight = r.TryGetValue(key, out var b);
            if (!inLeft) differences.Add(new(SchemaDifferenceKind.Added, key, null, b));
            else if (!inRight) differences.Add(new(SchemaDifferenceKind.Removed, key, a, null));
            else if (!string.Equals(a, b, StringComparison.Ordinal)) differences.Add(new(SchemaDifferenceKind.Changed, key, a, b));
        }
        return differences;
    }

    /// <summary>A line diff of two texts: '-' left only, '+' right only, ' ' both.</summary>
    public static IEnumerable<(char Marker, string Text)> Lines(string left, string right)
    {
        var a = left.TrimEnd('\n').Split('\n');
        var b = right.TrimEnd('\n').Split('\n');
        // Common head and tail are cut off first so the quadratic table covers only the part that differs.
        var head = 0;
        while (head < a.Length && head < b.Length && a[head] == b[head]) head++;
        var tail = 0;
        while (tail < a.Length - head && tail < b.Length - head && a[^(tail + 1)] == b[^(tail + 1)]) tail++;
        int n = a.Length - head - tail, m = b.Length - head - tail;

        // lcs[i, j]: length of the longest common subsequence of the middle parts from i and j on.
        var lcs = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                lcs[i, j] = a[head + i] == b[head + j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var result = new List<(char, string)>();
        for (var k = 0; k < head; k++) result.Add((' ', a[k]));
        int x = 0, y = 0;
        while (x < n || y < m)
        {
            if (x < n && y < m && a[head + x] == b[head + y]) { result.Add((' ', a[head + x])); x++; y++; }
            else if (x < n && (y == m || lcs[x + 1, y] >= lcs[x, y + 1])) { result.Add(('-', a[head + x])); x++; }
            else { result.Add(('+', b[head + y])); y++; }
        }
        for (var k = a.Length - tail; k < a.Length; k++) result.Add((' ', a[k]));
        return result;
    }
}

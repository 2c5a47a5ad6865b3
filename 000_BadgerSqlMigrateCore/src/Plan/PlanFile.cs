namespace Badger.SqlMigrate.Core.Plan;

[Flags]
public enum ChangeFlags
{
    None = 0,
    NoTransaction = 1,
    Irreversible = 2,
}

/// <summary>One change line of bsm.plan; Line is its 1-based line number (0 for a change not read from a file).</summary>
public sealed record PlanChange(string Name, IReadOnlyList<string> Requires, ChangeFlags Flags, DateTimeOffset? Timestamp, string? Author, string? Note, int Line)
{
    /// <summary>The names of the <c>@tag</c> lines that follow this change.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
}

/// <summary>bsm.plan: <c>name [requires ...] !notx !irreversible @timestamp author  # note</c>, <c>@tag</c> lines, comments.</summary>
public sealed class PlanFile
{
    public IReadOnlyList<PlanChange> Changes { get; }

    /// <summary>Malformed lines, as messages naming their line number.</summary>
    public IReadOnlyList<string> Problems { get; }

    private PlanFile(IReadOnlyList<PlanChange> changes, IReadOnlyList<string> problems)
    {
        Changes = changes;
        Problems = problems;
    }

    public static PlanFile Load(string path) => throw new NotImplementedException();

    public int IndexOf(string name) => throw new NotImplementedException();

    public static bool IsValidName(string name) => throw new NotImplementedException();

    public static string FormatChange(PlanChange change) => throw new NotImplementedException();
}

using Badger.SqlMigrate.Core.Plan;

namespace Badger.SqlMigrate.Core.Import;

public sealed record ImportedChange(string Name, string Source, ChangeFlags Flags, string? Note, string Deploy, string? Revert, string? Verify);

/// <summary>Path is inside repeatable/, or "@env:&lt;env&gt;/&lt;file&gt;" for an environment script.</summary>
public sealed record ImportedRepeatable(string Path, string Source, string Script);

public sealed record ImportedEnvironment(string Name, IReadOnlyDictionary<string, string> Settings);

/// <summary>Another tool's project converted in memory, ready to write as a bsm project.</summary>
public sealed class ImportedProject
{
    public required string Tool { get; init; }

    public string? SourceEngine { get; init; }

    public List<ImportedChange> Changes { get; } = [];

    public List<ImportedRepeatable> Repeatables { get; } = [];

    public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> UndefinedVariables { get; } = [];

    public List<ImportedEnvironment> Environments { get; } = [];

    public string? DefaultEnvironment { get; init; }

    public List<string> Warnings { get; } = [];

    public bool CanBaselineFromJournal { get; init; }

    public void WriteScripts(string directory) => throw new NotImplementedException();
}

public static class ImportYaml
{
    public static string Write(ImportedProject imported, string providerId) => throw new NotImplementedException();
}

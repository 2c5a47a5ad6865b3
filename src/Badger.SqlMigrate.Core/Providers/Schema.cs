using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Core.Providers;

/// <summary>Captures a text dump of the user schema, the fingerprint that drift is measured against.</summary>
public interface ISchemaInspector
{
    /// <summary>Bumped when the dump layout changes, so older recorded dumps are known to differ in form.</summary>
    int FormatVersion { get; }

    Task<string> CaptureAsync(IDatabaseSession session, string stateSchema, CancellationToken cancellationToken);

    IReadOnlyList<SchemaEntry> Parse(string dump);
}

/// <summary>One object of a dump: Key names it, Text is its full definition.</summary>
public sealed record SchemaEntry(string Key, string Text)
{
    /// <summary>
    /// A dump's entries: a line starts a new entry only when its text before the first bar is one of
    /// <paramref name="kinds"/>; other lines continue a multi-line definition. <paramref name="entry"/> names an entry from its lines.
    /// </summary>
    public static IReadOnlyList<SchemaEntry> Split(string dump, IReadOnlySet<string> kinds, Func<List<string>, SchemaEntry> entry)
    {
        var entries = new List<SchemaEntry>();
        var current = new List<string>();
        // An empty dump splits into one empty line, which becomes a lone empty group and is
        // dropped below.
        foreach (var line in dump.Split('\n'))
        {
            var separator = line.IndexOf('|', StringComparison.Ordinal);
            // separator > 0 rules out a line starting with a bar; a continuation line that happens
            // to begin with a kind and a bar would split the entry.
            if (separator > 0 && kinds.Contains(line[..separator]) && current.Count > 0)
            {
                entries.Add(entry(current));
                current.Clear();
            }

            current.Add(line);
        }

        // A single empty line is the empty-dump case and yields no entry.
        if (current.Count > 0 && !(current.Count == 1 && current[0].Length == 0))
            entries.Add(entry(current));
        return entries;
    }
}

public interface ISchemaScripter
{
    /// <summary>SQL that turns <paramref name="from"/>'s schema into <paramref name="to"/>'s.</summary>
    Task<SchemaScript> ScriptAsync(IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options, CancellationToken cancellationToken);
}

public sealed record SchemaScriptOptions
{
    public required string StateSchema { get; init; }

    /// <summary>schema.name globs left out.</summary>
    public IReadOnlyList<string> Exclude { get; init; } = [];

    /// <summary>Rendered repeatable scripts: the objects they define are theirs, not the script's.</summary>
    public IReadOnlyList<string> RepeatableScripts { get; init; } = [];
}

public sealed record SchemaScript(string Deploy, string Revert, IReadOnlyList<string> Summary, IReadOnlyList<string> Warnings, bool DataLoss);

/// <summary>Per-environment server objects (e.g. Always Encrypted keys) that bsm creates before deploying.</summary>
public interface IEnvironmentResources
{
    IEnumerable<string> Validate(DeploymentEnvironment environment);

    Task<IReadOnlyList<ResourceAction>> PlanAsync(IDatabaseSession session, DeploymentEnvironment environment, CancellationToken cancellationToken);

    Task ApplyAsync(IDatabaseSession session, DeploymentEnvironment environment, IReadOnlyList<ResourceAction> actions, CancellationToken cancellationToken);
}

public sealed record ResourceAction(ResourceActionKind Kind, string ResourceType, string Name, string Description);

public enum ResourceActionKind
{
    NoChange,
    Create,
    Delete,
    Refresh,
}

/// <summary>Creates empty databases on an environment's server, e.g. the shadow of add --from-diff.</summary>
public interface IScratchDatabases
{
    Task<IScratchDatabase> CreateAsync(DeploymentEnvironment environment, SessionContext context, bool keep, CancellationToken cancellationToken);
}

public interface IScratchDatabase : IAsyncDisposable
{
    /// <summary>Connection settings of the new, empty database.</summary>
    DeploymentEnvironment Environment { get; }

    IDatabaseSession Session { get; }
}

using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Project;

public static class ProjectPaths
{
    public const string ConfigFile = "bsm.yaml";
    public const string PlanFile = "bsm.plan";
    public const string ChangesFolder = "changes";
    public const string RepeatableFolder = "repeatable";
    public const string EnvironmentsFolder = "environments";
    public const string DeployScript = "deploy.sql";
    public const string RevertScript = "revert.sql";
    public const string VerifyScript = "verify.sql";
}

/// <summary>A plan change with its scripts (includes spliced in) and hashes.</summary>
public sealed record MigrationChange(string Name, PlanChange Plan, string DeployScript, string? RevertScript, string? VerifyScript, string ScriptHash, string ChainId);

/// <summary>A repeatable: repeatable/&lt;path&gt;, or @&lt;env&gt;/&lt;file&gt; from environments/&lt;env&gt;/.</summary>
public sealed record RepeatableScript(string Name, string Script, string Hash);

public sealed class MigrationProject
{
    public required string Root { get; init; }

    public required IReadOnlyList<MigrationChange> Changes { get; init; }

    public required IReadOnlyList<RepeatableScript> Repeatables { get; init; }

    public required IReadOnlyList<string> Problems { get; init; }

    public string? HeadChainId => Changes.Count == 0 ? null : Changes[^1].ChainId;

    public MigrationChange? Find(string name) => Changes.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Loads the plan and its scripts. <paramref name="environment"/> names the environment whose
    /// environments/&lt;name&gt;/ scripts join the repeatables; null means none.
    /// </summary>
    public static MigrationProject Load(string directory, string providerId, string? environment, IScriptIncludes? includes) => throw new NotImplementedException();
}

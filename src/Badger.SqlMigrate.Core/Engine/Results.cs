using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Project;

namespace Badger.SqlMigrate.Core.Engine;

public static class ScriptKinds
{
    public const string Deploy = "deploy";
    public const string Revert = "revert";
    public const string Verify = "verify";
    public const string Repeatable = "repeatable";
}

public enum ChangeState
{
    Pending,
    Applied,
    Mismatched,
}

/// <summary>Where the engine reports progress; the CLI's console output is one.</summary>
public interface IMigrationLog
{
    void Info(string message);

    void Warn(string message);

    /// <summary>Shown only when asked for (--verbose): server messages, each statement.</summary>
    void Detail(string message);
}

public sealed class NullMigrationLog : IMigrationLog
{
    public static readonly NullMigrationLog Instance = new();

    public void Info(string message)
    {
    }

    public void Warn(string message)
    {
    }

    public void Detail(string message)
    {
    }
}

public sealed record DeployOptions
{
    /// <summary>A change name or @tag; null deploys to the plan head.</summary>
    public string? To { get; init; }

    public bool DryRun { get; init; }

    /// <summary>Overrides the environment's ordering policy.</summary>
    public OrderingPolicy? Ordering { get; init; }

    public bool OnlyRepeatables { get; init; }
}

public sealed record RevertOptions
{
    public string? To { get; init; }

    public int? Last { get; init; }

    public bool All { get; init; }

    public IReadOnlyList<string> Repeatables { get; init; } = [];

    public bool AllowVariableDrift { get; init; }

    public bool DryRun { get; init; }
}

public sealed record RepairOptions
{
    public IReadOnlyList<string> Names { get; init; } = [];

    public bool All { get; init; }

    public string? Reason { get; init; }

    public bool DryRun { get; init; }
}

public sealed record ChangeStatus(MigrationChange Change, ChangeState State, AppliedChange? Applied);

public sealed record StatusResult(
    IReadOnlyList<ChangeStatus> Changes,
    IReadOnlyList<AppliedChange> Applied,
    IReadOnlyList<AppliedChange> Orphans,
    string? DatabaseHeadChainId,
    string? PlanHeadChainId)
{
    public IEnumerable<ChangeStatus> Pending => Changes.Where(c => c.State == ChangeState.Pending);

    public IEnumerable<ChangeStatus> Mismatched => Changes.Where(c => c.State == ChangeState.Mismatched);

    /// <summary>Every plan change applied, none edited, nothing applied that the plan lacks.</summary>
    public bool UpToDate => Changes.All(c => c.State == ChangeState.Applied) && Orphans.Count == 0;

    /// <summary>The database's history is exactly the plan's (so far): its head chain id is one of the plan's.</summary>
    public bool Certified { get; init; }
}

public sealed record DeployResult(IReadOnlyList<string> Deployed, IReadOnlyList<string> Repeatables);

public sealed record RevertResult(IReadOnlyList<string> Reverted, IReadOnlyList<string> Repeatables);

public sealed record RepairedChange(string Name, IReadOnlyList<string> Scripts);

public sealed record RepairResult(IReadOnlyList<RepairedChange> Repaired);

public sealed record VerifyResult(StatusResult Status, string? RecordedFingerprint, string? LiveFingerprint, IReadOnlyList<string> Problems)
{
    public bool Drifted => RecordedFingerprint is not null && LiveFingerprint is not null && RecordedFingerprint != LiveFingerprint;

    public bool Ok => Problems.Count == 0;
}

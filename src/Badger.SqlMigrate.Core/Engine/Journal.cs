using Badger.SqlMigrate.Core.Plan;

namespace Badger.SqlMigrate.Core.Engine;

/// <summary>A change as the journal recorded it.</summary>
public sealed record AppliedChange
{
    public required string Name { get; init; }

    public required string ChainId { get; init; }

    public required string ScriptHash { get; init; }

    public string? DeployHash { get; init; }

    public string? RevertHash { get; init; }

    public string? VerifyHash { get; init; }

    /// <summary>The revert script as rendered at deploy time; what revert runs.</summary>
    public string? RevertScript { get; init; }

    /// <summary>The revert script's source at deploy time, rendered again at revert to detect variable drift.</summary>
    public string? RevertSource { get; init; }

    public ChangeFlags Flags { get; init; }

    public DateTime DeployedAtUtc { get; init; }

    public string DeployedBy { get; init; } = string.Empty;

    public bool AppliedOutOfOrder { get; init; }

    public bool Baselined { get; init; }

    /// <summary>Position in the applied history.</summary>
    public long Sequence { get; init; }
}

/// <summary>A repeatable as last applied: its rendered text and the text before that.</summary>
public sealed record AppliedRepeatable(string Name, string Hash, string Text, string? PreviousText, DateTime AppliedAtUtc, string AppliedBy);

public sealed record MigrationEvent(MigrationEventKind Kind, DateTime AtUtc, string Name, string Actor, string Host, string? Message);

public enum MigrationEventKind
{
    Deploy,
    Revert,
    Fail,
    Repeatable,
    Repair,
    Baseline,
    Claim,
    Provision,
}

public sealed record RecordedSchema(string Dump, DateTime CapturedAtUtc, int FormatVersion);

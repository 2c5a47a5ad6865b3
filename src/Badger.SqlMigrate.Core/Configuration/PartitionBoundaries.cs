namespace Badger.SqlMigrate.Core.Configuration;

/// <summary>
/// Whether a schema fingerprint holds the boundary values of partition functions (and, on SQL Server,
/// the filegroup of each partition), or only the partitioning itself.
/// </summary>
public enum PartitionBoundaries
{
    /// <summary>Boundary values are part of the fingerprint, so a changed boundary shows as drift.</summary>
    Include,

    /// <summary>Boundary values are left out of the fingerprint.</summary>
    Ignore
}

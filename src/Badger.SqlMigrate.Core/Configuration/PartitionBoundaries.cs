namespace Badger.SqlMigrate.Core.Configuration;

#pragma warning disable S1694 // An abstract class should have both abstract and concrete methods
/// <summary>
/// Enumeration for partition boundaries for the <see cref="IPartitionFunction"/>.<see cref="IPartitionFunction.Boundaries"/> enumerable.
/// </summary>
public enum PartitionBoundaries
{
    /// <summary>
    /// Include the relevant boundary when counting or enumerating ranges between the <see href="https://learn.microsoft.com/en-us/sql/t-sql/functions/boundary-value-on-partition-range-transact-sql">Boundary Values</see>.
    /// </summary>
    Include,

    /// <summary>
    /// Ignore the relevant boundary when counting or enumerating ranges between the <see href="https://learn.microsoft.com/en-us/sql/t-sql/functions/boundary-value-on-partition-range-transact-sql">Boundary Values</see>.
    /// </summary>
    Ignore
}

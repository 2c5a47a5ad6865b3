using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>The <c>schemaFingerprint</c> section of a SQL Server environment.</summary>
public sealed class SchemaFingerprintSettings
{
    public PartitionBoundaries? PartitionBoundaries { get; init; }

    public static SchemaFingerprintSettings From(DeploymentEnvironment environment) => throw new NotImplementedException();
}

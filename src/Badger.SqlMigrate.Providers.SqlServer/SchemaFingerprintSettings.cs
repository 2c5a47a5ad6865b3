using System.Text.Json;
using System.Text.Json.Serialization;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>The <c>schemaFingerprint</c> section of a SQL Server environment. No settings mean the defaults.</summary>
public sealed class SchemaFingerprintSettings
{
    public const string SectionName = "schemaFingerprint";

    public static readonly SchemaFingerprintSettings Default = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public PartitionBoundaries? PartitionBoundaries { get; init; }

    public static SchemaFingerprintSettings From(DeploymentEnvironment environment)
    {
        if (!environment.ProviderSettings.TryGetPropertyValue(SectionName, out var node) || node is null)
            return Default;
        try
        {
            return node.Deserialize<SchemaFingerprintSettings>(JsonOptions) ?? Default;
        }
        catch (JsonException exception)
        {
            throw new MigrationException($"environment '{environment.Name}': invalid {SectionName} settings: {exception.Message}", exception);
        }
    }
}

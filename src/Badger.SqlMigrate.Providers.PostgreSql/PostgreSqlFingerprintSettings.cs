using System.Text.Json;
using System.Text.Json.Serialization;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>
/// The <c>schemaFingerprint</c> section of an environment's provider settings. No settings mean the defaults.
/// </summary>
public sealed class PostgreSqlFingerprintSettings
{
    public const string SectionName = "schemaFingerprint";

    /// <summary>The defaults in force when nothing is configured.</summary>
    public static readonly PostgreSqlFingerprintSettings Default = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public PartitionBoundaries? PartitionBoundaries { get; init; }

    public FingerprintPart Privileges { get; init; }

    public static PostgreSqlFingerprintSettings From(DeploymentEnvironment environment)
    {
        if (!environment.ProviderSettings.TryGetPropertyValue(SectionName, out var node) || node is null)
            return Default;
        try
        {
            return node.Deserialize<PostgreSqlFingerprintSettings>(JsonOptions) ?? Default;
        }
        catch (JsonException exception)
        {
            throw new MigrationException($"environment '{environment.Name}': invalid {SectionName} settings: {exception.Message}", exception);
        }
    }
}

using System.Data.Common;
using System.Text.Json.Nodes;

namespace Badger.SqlMigrate.Core.Configuration;

/// <summary>One resolved environment of bsm.yaml: where to connect and how to deploy there.</summary>
public sealed record DeploymentEnvironment
{
    public required string Name { get; init; }

    public string? Description { get; init; }

    public string? ConnectionString { get; init; }

    public string? Host { get; init; }

    public int? Port { get; init; }

    public string? Database { get; init; }

    public AuthenticationKind? Authentication { get; init; }

    public string? User { get; init; }

    public string? Password { get; init; }

    public EntraOptions Entra { get; init; } = new();

    public TlsOptions Tls { get; init; } = new();

    public SshOptions? Ssh { get; init; }

    public IReadOnlyDictionary<string, string> ConnectionProperties { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public OrderingPolicy Ordering { get; init; }

    public bool Protected { get; init; }

    public bool AllowRevert { get; init; } = true;

    public string StateSchema { get; init; } = "bsm";

    public int? CommandTimeoutSeconds { get; init; }

    public int LockTimeoutSeconds { get; init; } = 300;

    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Keys of the environment that no common setting takes; each provider validates its own.</summary>
    public JsonObject ProviderSettings { get; init; } = [];

    /// <summary>
    /// Problems with <see cref="ConnectionProperties"/>, validated the way the driver validates them:
    /// each is assigned into a fresh builder of the driver and the connection string generated. Anything
    /// a builder would refuse -- an unknown keyword, or a known keyword with an empty value an integer
    /// property cannot take -- is refused here.
    /// </summary>
    public IReadOnlyList<string> ConnectionPropertyProblems(Func<DbConnectionStringBuilder> newBuilder)
    {
        var problems = new List<string>();
        foreach ((string key, string value) in ConnectionProperties)
        {
            try
            {
                DbConnectionStringBuilder builder = newBuilder();
                builder[key] = value;
                _ = builder.ConnectionString;
            }
            catch (Exception exception) when
                (exception is ArgumentException or FormatException or InvalidOperationException or KeyNotFoundException)
            {
                problems.Add($"environment '{Name}': connectionProperties '{key}': {exception.Message}");
            }
        }
        return problems;
    }
}

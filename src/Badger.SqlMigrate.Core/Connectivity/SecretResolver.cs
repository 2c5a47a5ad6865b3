using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core;

namespace Badger.SqlMigrate.Connectivity;

/// <summary>Replaces <c>${env:NAME}</c> and <c>${file:path}</c> in a bsm.yaml value.</summary>
public static partial class SecretResolver
{
    public static string Resolve(string text) => Reference().Replace(text, match =>
    {
        var name = match.Groups["name"].Value;
        if (match.Groups["kind"].Value == "env")
        {
            return System.Environment.GetEnvironmentVariable(name) ?? throw new MigrationException($"environment variable '{name}' is not set.");
        }

        return File.Exists(name) ? File.ReadAllText(name).Trim() : throw new MigrationException($"secret file '{name}' does not exist.");
    });

    [GeneratedRegex(@"\$\{(?<kind>env|file):(?<name>[^}]+)\}")]
    private static partial Regex Reference();
}

/*
 * Checks that env show lists every configuration problem of the chosen environment on stderr, yet
 * still exits with 0. The bad environment gathers six separate problems: missing host, missing
 * user, an unknown connection keyword, an unknown setting, an unknown master key and invalid
 * fingerprint settings.
 */
using Badger.SqlMigrate.Cli;

namespace Badger.SqlMigrate.Tests;

public sealed class SqlServerTests
{
    [Fact]
    public void EnvShowPrintsEveryConfigurationProblemAndStillSucceeds()
    {
        var dir = Bsm.TempDir();
        Bsm.Run(Bsm.Options(dir), g => Commands.Init(g, "sqlserver"));
        File.WriteAllText(Path.Combine(dir, "bsm.yaml"), """
            provider: sqlserver
            environments:
              bad:
                authentication: password
                connectionProperties: { Bogus Keyword: 1 }
                colour: blue
                schemaFingerprint: { partitionBoundaries: sometimes }
                alwaysEncrypted:
                  columnEncryptionKeys: { CEK1: { columnMasterKey: CMK_Missing } }
              good:
                host: db.example.com
                user: sa
                password: x
                connectionProperties: { Connect Retry Count: 3 }
                schemaFingerprint: { partitionBoundaries: ignore }
                alwaysEncrypted:
                  columnMasterKeys:
                    CMK1:
                      keyStore: AZURE_KEY_VAULT
                      keyPath: https://kv.vault.azure.net/keys/cmk/1
                  columnEncryptionKeys: { CEK1: { columnMasterKey: CMK1 } }
            """);

        var (code, _, err) = Bsm.Run(Bsm.Options(dir, "bad"), Commands.EnvShow);
        Assert.Equal(0, code);
        string[] problems = ["'connectionString' or 'host'", "requires 'user'", "connectionProperties 'Bogus Keyword'",
            "unknown SQL Server setting 'colour'", "'CMK_Missing'", "invalid schemaFingerprint settings"];
        foreach (var problem in problems) Assert.Contains(problem, err);
        // Counting the "environment 'bad'" prefixes shows that each problem is printed once and
        // that no others appear.
        Assert.Equal(problems.Length, err.Split("error: environment 'bad': ").Length - 1);

        var good = Bsm.Run(Bsm.Options(dir, "good"), Commands.EnvShow);
        // The well-formed environment must print nothing at all to stderr.
        Assert.Equal((0, ""), (good.Code, good.Err));
    }
}

/*
 * Runs doctor against two broken environments, a wrong password and port 1, and expects exit code
 * 1 with the reason in a single "Could not connect to" message.
 */
using Badger.SqlMigrate.Cli;

namespace Badger.SqlMigrate.Tests;

public sealed class PostgreSqlProviderTests
{
    /// <summary>A failed connection is one user-facing error, not an exception escaping with its stack trace.</summary>
    [Theory]
    [InlineData("badpassword", "password authentication failed")]
    [InlineData("closedport", "127.0.0.1:1")]
    public void Doctor_reports_a_failed_connection_as_one_error(string environment, string reason)
    {
        var (dir, _) = Bsm.PostgreSqlProject(
            "  badpassword:\n    extends: test\n    password: wrong\n" +
            "  closedport:\n    extends: test\n    port: 1\n");

        var (code, stdout, stderr) = Bsm.Run(Bsm.Options(dir, environment), g => Commands.Doctor(g, CancellationToken.None));

        var output = stdout + stderr;
        Assert.Equal(1, code);
        // Splitting on the phrase and skipping the first part leaves one part per occurrence, and
        // there must be exactly one.
        Assert.Single(output.Split("Could not connect to ").Skip(1));
        Assert.Contains(reason, output);
        // "   at " begins each frame line of a .NET stack trace.
        Assert.DoesNotContain("   at ", output);
    }
}

using Badger.SqlMigrate.Cli;
using Badger.SqlMigrate.Connectivity;
using Badger.SqlMigrate.Core.Configuration;
using Npgsql;

namespace Badger.SqlMigrate.Tests;

public class ConnectivityTests
{
    // host:port:user:password:client key:host key fingerprint of the throwaway sshd tests/run.sh starts.
    private static readonly string[] Ssh = (System.Environment.GetEnvironmentVariable("BSM_TEST_SSH") ?? "127.0.0.1:55422:bsmtest:bsm:/tmp/bsm-test-ssh/client:").Split(':', 6);

    /// <summary>
    /// Sets the given process-wide environment variables only while the action runs. The old
    /// values, with null meaning unset, are read before any is changed and restored in finally, so
    /// they come back even when an assertion throws.
    /// </summary>
    private static void WithVariables(Action action, params (string Name, string? Value)[] variables)
    {
        var saved = variables.Select(v => (v.Name, System.Environment.GetEnvironmentVariable(v.Name))).ToList();
        foreach (var (name, value) in variables) System.Environment.SetEnvironmentVariable(name, value);
        try { action(); }
        finally { foreach (var (name, value) in saved) System.Environment.SetEnvironmentVariable(name, value); }
    }

    [Theory]
    [InlineData("password: {password}", null)]
    [InlineData("keyFile: {key}\n      hostKey: '{hostKey}'", null)]
    [InlineData("password: wrong", "Permission denied")]
    [InlineData("keyFile: {key}\n      hostKey: 'SHA256:other'", "does not match hostKey SHA256:other")]
    public void StatusThroughSshTunnel(string auth, string? refusal)
    {
        // The ssh block sits under the environment at a four-space indent. The auth text follows
        // the last six-space indent, so a multi-line auth value must carry its own six-space
        // indent on its later lines, as the key-file case does.
        var (dir, _) = Bsm.PostgreSqlProject($"    ssh:\n      host: {Ssh[0]}\n      port: {Ssh[1]}\n      user: {Ssh[2]}\n      " +
            auth.Replace("{password}", Ssh[3]).Replace("{key}", Ssh[4]).Replace("{hostKey}", Ssh[5]) + "\n");
        var (code, output, err) = Bsm.Run(Bsm.Options(dir), g => Commands.Status(g, false, default));
        if (refusal is null)
        {
            Assert.True(code == 0, err);
            Assert.Contains("(via ssh)", output);
        }
        else
        {
            Assert.Equal(1, code);
            // Assert.Single fails unless exactly one line starts with "error:", so a refusal
            // reported twice also fails.
            Assert.Contains(refusal, Assert.Single(err.Split('\n'), line => line.StartsWith("error:", StringComparison.Ordinal)));
        }
    }

    [Fact]
    public void DoctorSignsInThroughAzureCliStubWithTokenAsPassword()
    {
        // Without its own password, the environment reaches the server only with the token stubs/az hands out.
        var (dir, _) = Bsm.PostgreSqlProject("  entra:\n    extends: test\n    password: null\n    authentication: entraAzureCli\n");
        // Resolved relative to the test binaries' folder, so it depends on how deep the build
        // output sits below the repository.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        // The stubs folder goes first on the ':'-joined PATH so its az is found before any
        // installed one. The token it hands out is the test server's own password.
        WithVariables(() =>
        {
            var (code, output, err) = Bsm.Run(Bsm.Options(dir, "entra"), g => Commands.Doctor(g, default));
            Assert.True(code == 0, err);
            // Checks only that an expiry follows, starting with a four-digit year.
            Assert.Matches(@"entra token:\s+ok, expires \d{4}-", output);
            Assert.Contains("connection ok.", output);
        }, ("PATH", stubs + ":" + System.Environment.GetEnvironmentVariable("PATH")), ("BSM_AZ_TOKEN", new NpgsqlConnectionStringBuilder(Bsm.ServerConnectionString).Password));
    }

    [Fact]
    public void AuthClearRemovesSavedSignIns()
    {
        var home = Bsm.TempDir();
        var folder = Directory.CreateDirectory(Path.Combine(home, ".bsm", "entra")).FullName;
        File.WriteAllText(Path.Combine(folder, "dev.json"), "{}");
        // HOME points at the temp folder, so the clear can only reach the one planted file. "1" in
        // the message counts that file.
        WithVariables(() =>
        {
            var (code, output, _) = Bsm.Run(Bsm.Options(home), g => Commands.AuthClear(g));
            Assert.Equal(0, code);
            Assert.Contains("forgot 1 saved Entra sign-in(s)", output);
            Assert.Empty(Directory.GetFiles(folder));
        }, ("HOME", home));
    }

    [Theory]
    [InlineData(AuthenticationKind.Password)]
    [InlineData(AuthenticationKind.Integrated)]
    [InlineData(AuthenticationKind.Certificate)]
    [InlineData(AuthenticationKind.EntraKerberos)]
    public void CreateReturnsNullForKindsWithoutEntraToken(AuthenticationKind kind) =>
        Assert.Null(EntraTokenProvider.Create(kind, new EntraOptions(), "test", _ => { }));
}

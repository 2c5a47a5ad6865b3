/*
 * Runs CLI commands the way the program does, with the process-wide Console streams redirected.
 * This is also why the assembly turns off parallel test runs. It also creates throwaway folders
 * and PostgreSQL databases on the test server. PostgreSqlProject and Change build on Run, Init and
 * Add to set up a project before a test runs its own commands.
 */
using Badger.SqlMigrate.Cli;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Badger.SqlMigrate.Tests;

/// <summary>Runs commands as Program.cs does, capturing what they print, in throwaway project folders and databases.</summary>
internal static class Bsm
{
    public static GlobalOptions Options(string dir, string? env = null, bool json = false, string[]? vars = null, bool claim = false) =>
        new(dir, env, null, vars ?? [], claim, new ConsoleOutput(json, false, true), null);

    /// <summary>Exit code, stdout and stderr of one command.</summary>
    public static (int Code, string Out, string Err) Run(GlobalOptions g, Func<GlobalOptions, Task<int>> action, string? input = null)
    {
        // The real streams are saved first so the finally block can restore them even when the
        // command throws.
        var (stdout, stderr, stdin) = (Console.Out, Console.Error, Console.In);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        // With no input, stdin is an empty reader, so any prompt sees end of input instead of
        // waiting on the real console.
        Console.SetIn(new StringReader(input ?? string.Empty));
        try { return (Commands.Run(g, action).GetAwaiter().GetResult(), o.ToString(), e.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); Console.SetIn(stdin); }
    }

    /// <summary>
    /// The synchronous overload wraps the result in a completed task so both kinds of command share
    /// one capture path.
    /// </summary>
    public static (int Code, string Out, string Err) Run(GlobalOptions g, Func<GlobalOptions, int> action) => Run(g, x => Task.FromResult(action(x)));

    public static string TempDir()
    {
        // Eight hex characters of a new GUID keep folder names short and unique in practice.
        var dir = Path.Combine(Path.GetTempPath(), "bsm-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The test server from the README's test command (BSM_TEST_PG).</summary>
    public static string ServerConnectionString =>
        System.Environment.GetEnvironmentVariable("BSM_TEST_PG") ?? "Host=127.0.0.1;Port=55432;Username=postgres;Password=bsm";

    /// <summary>A new, empty database on the test server.</summary>
    public static string NewDatabase()
    {
        // The GUID "N" format gives only lowercase hex digits, so the name can go unquoted into
        // CREATE DATABASE, which takes no parameters.
        var name = "bsm_test_" + Guid.NewGuid().ToString("N")[..12];
        using var connection = new NpgsqlConnection(ServerConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand($"CREATE DATABASE {name}", connection);
        command.ExecuteNonQuery();
        return name;
    }

    /// <summary>Runs SQL in a test database directly, beside bsm.</summary>
    public static object? Sql(string database, string sql)
    {
        using var connection = new NpgsqlConnection(ServerConnectionString + ";Database=" + database);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        // ExecuteScalar returns the first column of the first row, or null when there are no rows.
        return command.ExecuteScalar();
    }

    /// <summary>An initialized PostgreSQL project whose environment 'test' points at a new database.</summary>
    public static (string Dir, string Database) PostgreSqlProject(string extraEnvironmentYaml = "")
    {
        var dir = TempDir();
        // Init creates the project layout, and its bsm.yaml is then replaced.
        Run(Options(dir), g => Commands.Init(g, "postgresql"));
        var database = NewDatabase();
        // The server string is parsed so that its host, port, user and password can be written out
        // as separate YAML keys.
        var server = new NpgsqlConnectionStringBuilder(ServerConnectionString);
        // The extra YAML is appended directly after the test environment's keys. It must be
        // indented to match whatever level it is meant to join.
        File.WriteAllText(Path.Combine(dir, "bsm.yaml"),
            $"provider: postgresql\ndefaultEnvironment: test\nvariables: {{}}\nenvironments:\n  test:\n    host: {server.Host}\n    port: {server.Port}\n" +
            $"    database: {database}\n    user: {server.Username}\n    password: {server.Password}\n    tls: {{ mode: disable }}\n" + extraEnvironmentYaml);
        return (dir, database);
    }

    /// <summary>Adds a change through 'bsm add' and writes its scripts.</summary>
    public static void Change(string dir, string name, string deploy, string? revert = null, string? verify = null, string[]? requires = null, bool noTx = false)
    {
        var (code, _, err) = Run(Options(dir), g => Commands.Add(g, name, requires ?? [], null, noTx, revert is null));
        // The captured stderr becomes the failure message if Add fails.
        Assert.True(code == 0, err);
        File.WriteAllText(Path.Combine(dir, "changes", name, "deploy.sql"), deploy);
        if (revert is not null) File.WriteAllText(Path.Combine(dir, "changes", name, "revert.sql"), revert);
        var verifyPath = Path.Combine(dir, "changes", name, "verify.sql");
        // When no verify script is given, any verify.sql in the change folder is removed.
        if (verify is null) File.Delete(verifyPath); else File.WriteAllText(verifyPath, verify);
    }
}

/*
 * Imports grate and Sqitch projects and checks plan order, file layout and token handling. It also
 * checks a deploy and revert against a fresh PostgreSQL database, and baselining from each tool's
 * journal table. Grate and Sqitch write fixed source trees through Write, and Point swaps the
 * imported environment for one aimed at a new database.
 */
using System.Security.Cryptography;
using System.Text;
using Badger.SqlMigrate.Cli;
using Npgsql;

namespace Badger.SqlMigrate.Tests;

public sealed class ImportGrateSqitchTests
{
    /// <summary>
    /// Each call makes a new temp folder, so every Grate() or Sqitch() call returns a separate copy
    /// a test may alter.
    /// </summary>
    private static string Write(params (string Path, string Text)[] files)
    {
        var dir = Bsm.TempDir();
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        return dir;
    }

    /// <summary>
    /// Scripts use the {{Schema}} token; grant.DEV.sql carries the DEV environment in its name, and
    /// runBeforeUp, views and permissions sit beside up.
    /// </summary>
    private static string Grate() => Write(
        ("up/001_a.sql", "CREATE TABLE {{Schema}}.a (id int);"), ("up/002_b.sql", "CREATE TABLE {{Schema}}.b (note text default '');"),
        ("up/003_c.sql", "INSERT INTO {{Schema}}.a VALUES (1);"), ("runBeforeUp/000_x.sql", "SELECT 1;"),
        ("views/v.sql", "CREATE VIEW {{Schema}}.v AS SELECT id FROM {{Schema}}.a;"), ("permissions/all.sql", "GRANT SELECT ON {{Schema}}.v TO PUBLIC;"),
        ("permissions/grant.DEV.sql", "GRANT SELECT ON {{Schema}}.a TO PUBLIC;"));

    private static string Sqitch() => Write(
        ("sqitch.conf", "[core]\n\tengine = pg\n[engine \"pg\"]\n\ttarget = db:pg://postgres@127.0.0.1:55432/flipr\n"),
        ("sqitch.plan", "%project=flipr\n\nschema 2020-01-01T00:00:00Z M <m@x> # the schema\nt [schema] 2020-01-02T00:00:00Z M <m@x>\n@v1 2020-01-03T00:00:00Z M <m@x>\nt [flipr:t@v1] 2020-01-04T00:00:00Z M <m@x> # adds note\n"),
        ("deploy/schema.sql", "BEGIN;\nCREATE SCHEMA flipr;\nCOMMIT;\n"), ("revert/schema.sql", "DROP SCHEMA flipr;"),
        ("deploy/t@v1.sql", "CREATE TABLE flipr.t (id int);"), ("revert/t@v1.sql", "DROP TABLE flipr.t;"),
        ("deploy/t.sql", "ALTER TABLE flipr.t ADD note text;"), ("revert/t.sql", "ALTER TABLE flipr.t DROP note;"), ("verify/t.sql", "BEGIN;\nSELECT note FROM flipr.t;\nROLLBACK;\n"));

    /// <summary>Points the imported project's only environment at a new test database, as a user edits bsm.yaml.</summary>
    private static string Point(string dir, string environment)
    {
        var database = Bsm.NewDatabase();
        var server = new NpgsqlConnectionStringBuilder(Bsm.ServerConnectionString);
        var yaml = File.ReadAllText(Path.Combine(dir, "bsm.yaml"));
        // Keeps the text before the first "environments:" and replaces the rest with one
        // environment, so the file must contain that key or the range throws; doubled braces write
        // a literal { mode: disable }.
        File.WriteAllText(Path.Combine(dir, "bsm.yaml"), yaml[..yaml.IndexOf("environments:", StringComparison.Ordinal)] +
            $"environments:\n  {environment}:\n    host: {server.Host}\n    port: {server.Port}\n    database: {database}\n    user: {server.Username}\n    password: {server.Password}\n    tls: {{ mode: disable }}\n");
        return database;
    }

    private static (int Code, string Out, string Err) Baseline(string dir, string from, string? journal, bool skip = false) =>
        Bsm.Run(Bsm.Options(dir), g => Commands.Baseline(g, null, from, journal, skip, true, default));

    [Fact]
    public void Grate_import_keeps_folder_order_and_deploys_the_DEV_script()
    {
        var dir = Bsm.TempDir();
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir, vars: ["Schema=public"]), g => Commands.ImportGrate(g, Grate(), [], [], false, false, false, "postgresql")).Code);
        // The plan text before the first up script must hold the runBeforeUp change, flagged
        // irreversible, with the folder name as prefix.
        Assert.Contains("runBeforeUp_000_x !irreversible", File.ReadAllText(Path.Combine(dir, "bsm.plan")).Split("up_001_a")[0]);
        Assert.True(File.Exists(Path.Combine(dir, "repeatable/07_views/v.sql")));
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), Commands.PlanCheck).Code);

        var database = Point(dir, "DEV");
        // The DEV-only permission script renders as a repeatable with Schema resolved to public,
        // although this run passes no variables.
        Assert.Contains("GRANT SELECT ON public.a", Bsm.Run(Bsm.Options(dir, "DEV"), g => Commands.Render(g, "@DEV/12_permissions/grant.DEV.sql", "repeatable")).Out);
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir, "DEV"), g => Commands.Deploy(g, null, false, null, null, false, default)).Code);
        Assert.Equal(true, Bsm.Sql(database, "SELECT has_table_privilege('public', 'public.a', 'SELECT')"));
    }

    /// <summary>
    /// Mapping up to ddl prefixes change names with ddl_, and ignoring directories drops the folder
    /// prefix. Naming the dev environment with tokens off sends grant.DEV.sql under
    /// environments/dev and keeps {{Schema}} as escaped literal text. The other rows turn the token
    /// into the bsm variable {Schema}.
    /// </summary>
    [Theory]
    [InlineData("up=ddl", null, false, false, "changes/ddl_001_a/deploy.sql", "CREATE TABLE {Schema}.a")]
    [InlineData(null, null, true, false, "changes/001_a/deploy.sql", "CREATE TABLE {Schema}.a")]
    [InlineData(null, "dev", false, true, "environments/dev/12_permissions/grant.DEV.sql", "ON {{{Schema}}}.a")]
    public void Grate_options_rename_folders_names_environments_and_tokens(string? folder, string? environment, bool ignoreDirectories, bool noTokens, string file, string text)
    {
        var (source, dir) = (Grate(), Bsm.TempDir());
        // Only the folder-mapping row renames up to ddl, so "up=ddl" has a real folder to map.
        if (folder is not null) Directory.Move(Path.Combine(source, "up"), Path.Combine(source, "ddl"));
        var (code, _, err) = Bsm.Run(Bsm.Options(dir), g => Commands.ImportGrate(g, source, folder is null ? [] : [folder], environment is null ? [] : [environment], ignoreDirectories, noTokens, false));
        Assert.True(code == 0, err);
        Assert.Contains(text, File.ReadAllText(Path.Combine(dir, file)));
    }

    [Fact]
    public void Sqitch_import_chooses_postgresql_keeps_reworks_and_deploys_and_reverts()
    {
        var dir = Bsm.TempDir();
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), g => Commands.ImportSqitch(g, Sqitch(), null, false)).Code);
        // No provider is passed; postgresql follows from the pg engine in sqitch.conf.
        Assert.Contains("provider: postgresql", File.ReadAllText(Path.Combine(dir, "bsm.yaml")));
        // schema gets !notx from its own transaction statements, and the tag becomes @v1. The
        // rework becomes t_2 requiring t, with a note saying which change it reworks.
        Assert.Matches(@"schema !notx @.*# the schema\nt \[schema\] @.*\n@v1\nt_2 \[t\] @.*# rework of t: adds note", File.ReadAllText(Path.Combine(dir, "bsm.plan")));
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), Commands.PlanCheck).Code);

        var database = Point(dir, "pg");
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), g => Commands.Deploy(g, null, false, null, null, false, default)).Code);
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), g => Commands.Revert(g, null, null, true, [], false, true, false, default)).Code);
        // Reverting everything with yes set must remove the flipr schema that the first change
        // created.
        Assert.Equal(0L, Bsm.Sql(database, "SELECT count(*) FROM pg_namespace WHERE nspname = 'flipr'"));
    }

    [Theory]
    [InlineData("grate", null, "grate")]
    [InlineData("roundhouse", "RoundhousE.ScriptsRun", "RoundhousE")]
    public void Grate_journals_baseline_their_scripts_and_a_changed_hash_is_refused(string from, string? journal, string schema)
    {
        var dir = Bsm.TempDir();
        Bsm.Run(Bsm.Options(dir, vars: ["Schema=public"]), g => Commands.ImportGrate(g, Grate(), [], [], false, false, false, "postgresql"));
        var database = Point(dir, "DEV");
        // Base64 MD5 of the UTF-8 text with each ' doubled; for 002_b the hashed text ends in
        // default ''''.
        static string Hash(string text) => Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(text.Replace("'", "''"))));
        Bsm.Sql(database, $"CREATE SCHEMA \"{schema}\"; CREATE TABLE \"{schema}\".\"ScriptsRun\" (id bigserial, script_name text, text_hash text, one_time_script bool);" +
            $"INSERT INTO \"{schema}\".\"ScriptsRun\" (script_name, text_hash) VALUES ('001_a.sql', '{Hash("CREATE TABLE public.a (id int);")}'), ('002_b.sql', 'x'), " +
            $"('002_b.sql', '{Hash("CREATE TABLE public.b (note text default '');")}'), ('v.sql', '{Hash("CREATE VIEW public.v AS SELECT id FROM public.a;")}'), ('000_x.sql', 'changed')");

        // 000_x's stored hash does not match its script, so baseline refuses and points at
        // --skip-checksums.
        Assert.Matches("000_x.sql.*--skip-checksums", Baseline(dir, from, journal).Err);
        Bsm.Sql(database, $"DELETE FROM \"{schema}\".\"ScriptsRun\" WHERE script_name = '000_x.sql'");
        // With 000_x removed, 002_b's later matching row wins over its stale one. Baselining stops
        // at up_002_b because 003_c has no row, and v.sql is recorded as a repeatable.
        Assert.Matches(@"up to and including 'up_002_b'[\s\S]*recorded 1 repeatable", Baseline(dir, from, journal).Out);
    }

    [Fact]
    public void Sqitch_journal_maps_a_rework_to_its_later_change_and_compares_script_hashes()
    {
        var (source, dir) = (Sqitch(), Bsm.TempDir());
        Bsm.Run(Bsm.Options(dir), g => Commands.ImportSqitch(g, source, null, false));
        var database = Point(dir, "pg");
        // Lowercase hex SHA-1 of the deploy file's bytes.
        string Sha(string file) => Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(Path.Combine(source, "deploy", file))));
        // Separate INSERT statements give each row its own clock_timestamp(), so the 'old' t row
        // precedes the one with t.sql's hash.
        Bsm.Sql(database, "CREATE SCHEMA sqitch; CREATE TABLE sqitch.changes (change text, script_hash text, committed_at timestamptz DEFAULT clock_timestamp());" +
            $"INSERT INTO sqitch.changes (change, script_hash) VALUES ('schema', '{Sha("schema.sql")}'); INSERT INTO sqitch.changes (change, script_hash) VALUES ('t', 'old');" +
            $"INSERT INTO sqitch.changes (change, script_hash) VALUES ('t', '{Sha("t.sql")}');");

        // The later t row matches t.sql and maps to the rework t_2, so the 'old' row falls to the
        // first t and its mismatch names changes/t/deploy.sql.
        Assert.Contains("changes/t/deploy.sql", Baseline(dir, "sqitch", null).Err);
        Assert.Contains("up to and including 't_2'", Baseline(dir, "sqitch", null, skip: true).Out);
    }
}

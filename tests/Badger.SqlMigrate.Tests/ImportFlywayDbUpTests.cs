/*
 * Imports Flyway and DbUp projects into bsm projects. It then checks the generated bsm.plan and
 * bsm.yaml, the rendered scripts, a deploy to a fresh PostgreSQL database, and baselining from
 * each tool's history table. Write builds source trees in temp folders, and commands run through
 * Bsm.Run against the project folder. The small wrappers keep just the exit code or the output
 * stream each assertion needs.
 */
using System.Text.Json;
using Badger.SqlMigrate.Cli;
using Npgsql;

namespace Badger.SqlMigrate.Tests;

public class ImportFlywayDbUpTests
{
    /// <summary>
    /// Parsed once; its host, port, user and password feed the Flyway URL, the password variables
    /// and the rewritten bsm.yaml.
    /// </summary>
    private static readonly NpgsqlConnectionStringBuilder Server = new(Bsm.ServerConnectionString);

    /// <summary>
    /// Paths are relative to dir; parent folders are created first and an existing file is
    /// overwritten.
    /// </summary>
    private static void Write(string dir, params (string File, string Text)[] files)
    {
        foreach (var (file, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllText(Path.Combine(dir, file), text);
        }
    }

    private static (int Code, string Out, string Err) Run(string dir, Func<GlobalOptions, int> action, bool json = false) => Bsm.Run(Bsm.Options(dir, json: json), action);

    /// <summary>
    /// Passes no target change, the tool name ("flyway" or "dbup") and an optional journal table;
    /// skip lets a baseline with mismatched checksums succeed.
    /// </summary>
    private static (int Code, string Out, string Err) Baseline(string dir, string from, string? journal = null, bool skip = false) =>
        Bsm.Run(Bsm.Options(dir), g => Commands.Baseline(g, null, from, journal, skip, true, default));

    private static string Status(string dir) => Bsm.Run(Bsm.Options(dir), g => Commands.Status(g, false, default)).Out;

    private static int Deploy(string dir) => Bsm.Run(Bsm.Options(dir), g => Commands.Deploy(g, null, false, null, null, true, default)).Code;

    private static string Yaml(string dir) => File.ReadAllText(Path.Combine(dir, "bsm.yaml"));

    // A Flyway project whose flyway.conf points at a new test database; V1.9 has an undo script and executeInTransaction=false.
    private static (string Source, string Db) FlywaySource()
    {
        var (src, db) = (Bsm.TempDir(), Bsm.NewDatabase());
        // The URL below carries only the user, so the password goes into BSM_DEFAULT_PASSWORD,
        // which stays set for the rest of the test process.
        System.Environment.SetEnvironmentVariable("BSM_DEFAULT_PASSWORD", Server.Password);
        // V1__a starts with a byte-order mark, uses CRLF and holds a literal {x}. V1.10 is written
        // before V1.9, and text order (1.10 before 1.9) differs from version order. V1.9 gets a
        // .conf sidecar and a U undo script. R__v uses the ${owner} placeholder set in
        // flyway.conf.
        Write(src,
            ("flyway.conf", $"# test\nflyway.url=jdbc:postgresql://{Server.Host}:{Server.Port}/{db}?user={Server.Username}\nflyway.locations=filesystem:sql\nflyway.placeholders.owner='ann'\n"),
            ("sql/V1__a.sql", "\uFEFFcreate table a (id int);\r\n-- {x}\r\n"),
            ("sql/V1.10__c.sql", "create table c (id int);\n"),
            ("sql/V1.9__b.sql", "create table b (id int);\n"),
            ("sql/V1.9__b.sql.conf", "executeInTransaction=false\n"),
            ("sql/U1.9__b.sql", "drop table b;\n"),
            ("sql/R__v.sql", "create or replace view v as select ${owner}::text as owner;\n"));
        return (src, db);
    }

    private static (string Dir, string Db) ImportFlyway()
    {
        // The null, empty list and false are the config file, extra locations and dry-run
        // arguments that other tests fill in.
        var ((src, db), dir) = (FlywaySource(), Bsm.TempDir());
        Assert.Equal(0, Run(dir, g => Commands.ImportFlyway(g, src, null, [], false, "postgresql")).Code);
        return (dir, db);
    }

    [Fact]
    public void ImportFlywayInVersionOrderThenCheckRenderDeploy()
    {
        var ((src, _), dryDir) = (FlywaySource(), Bsm.TempDir());
        var dry = JsonDocument.Parse(Run(dryDir, g => Commands.ImportFlyway(g, src, null, [], true, "postgresql"), json: true).Out).RootElement;
        Assert.Empty(Directory.GetFileSystemEntries(dryDir));
        // The dry run leaves its folder empty and lists changes in version order 1, 1.9, 1.10
        // without the repeatable R__v. V1.9 has an undo script, so it carries only NoTransaction
        // from its .conf; the two without one are Irreversible.
        Assert.Equal(["V1__a:Irreversible", "V1.9__b:NoTransaction", "V1.10__c:Irreversible"], dry.GetProperty("changes").EnumerateArray().Select(c => c.GetProperty("name") + ":" + c.GetProperty("flags")));

        var (dir, db) = ImportFlyway();
        Assert.Equal(0, Run(dir, Commands.PlanCheck).Code);
        // The repeatable renders with ${owner} replaced from flyway.conf, while the {x} comment in
        // V1__a comes through unchanged, so imported Flyway text keeps braces literal.
        Assert.Contains("select 'ann'::text", Run(dir, g => Commands.Render(g, "R__v.sql", "deploy")).Out);
        Assert.Contains("-- {x}", Run(dir, g => Commands.Render(g, "V1__a", "deploy")).Out);
        Assert.Equal(0, Deploy(dir));
        Assert.Equal("ann", Bsm.Sql(db, "select owner from v"));
    }

    [Fact]
    public void ImportFlywayTomlLocationAndSqlServerConfigThenRefuseReimport()
    {
        var (src, dir, other) = (Bsm.TempDir(), Bsm.TempDir(), Bsm.TempDir());
        // flyway.toml selects dev and points locations at a folder that does not exist, so V1__a
        // is only found through the extra "other" location given to the import.
        Write(src,
            ("conf/flyway.toml", "[environments.dev]\nurl = \"jdbc:postgresql://db1:6543/app?user=app\"\n[flyway]\nenvironment = \"dev\"\nlocations = [\"filesystem:none\"]\n[flyway.placeholders]\nk = \"v\"\n"),
            ("other/V1__a.sql", "select '${k}';\n"),
            ("ss.conf", "flyway.url=jdbc:sqlserver://sql1:1444;databaseName=Shop;user=sa;password=secret\n"));
        Assert.Equal(0, Run(dir, g => Commands.ImportFlyway(g, src, null, ["other"], false, "postgresql")).Code);
        // In the pattern, [^$]* allows any text without a dollar sign between the default
        // environment and the k placeholder; the dev JDBC URL is split into host, port, database
        // and user.
        Assert.Matches("defaultEnvironment: \"dev\"[^$]*\"k\": \"v\"\n\nenvironments:\n  \"dev\":\n    host: \"db1\"\n    port: 6543\n    database: \"app\"\n    user: \"app\"\n", Yaml(dir));
        // An explicit config file with a SQL Server URL and no provider argument; host, port,
        // database and user are read from the semicolon-separated URL.
        Assert.Equal(0, Run(other, g => Commands.ImportFlyway(g, src, Path.Combine(src, "ss.conf"), ["other"], false)).Code);
        Assert.Contains("host: \"sql1\"\n    port: 1444\n    database: \"Shop\"\n    user: \"sa\"\n", Yaml(other));
        // A folder that already has bsm.yaml refuses a second import, even from a different tool.
        Assert.Contains("bsm.yaml already exists", Run(other, g => Commands.ImportDbUp(g, src, false, [], false, false)).Err);
    }

    // DbUp's order is ordinal by script name: folder.file names sort Later/ first, file names alone last.
    [Theory]
    [InlineData(false, "Scripts.Later.s1 Scripts.s1_-_a Scripts.s2", "Scripts.s1_-_a", "-- me {x}")]
    [InlineData(true, "s1_-_a s1 s2", "s1_-_a", "-- $who$ {x}")]
    public void ImportDbUpThenDeploy(bool fileNames, string order, string change, string rendered)
    {
        var (dir, db) = ImportDbUp(fileNames, noVariables: fileNames);
        // Reads change names from bsm.plan, skipping blank and # lines. Spaces become underscores
        // ("s1 - a" gives s1_-_a). "s1 - a.sql" sorts before "s1.sql" because a space (0x20) is
        // below '.' (0x2E), and "Later" sorts before "s1" because 'L' (0x4C) is below 's' (0x73).
        Assert.Equal(order, string.Join(' ', File.ReadAllLines(Path.Combine(dir, "bsm.plan")).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(' ')[0])));
        // With variables on, $who$ becomes the who value given only at import, and {x} stays
        // literal; with noVariables, the $who$ text is kept.
        Assert.Contains(rendered, Run(dir, g => Commands.Render(g, change, "deploy")).Out);
        Assert.Equal(0, Deploy(dir));
        Assert.Equal(1, Bsm.Sql(db, "select one from v"));
    }

    private static (string Dir, string Db) ImportDbUp(bool fileNames = false, bool noVariables = false)
    {
        var (src, dir, db) = (Bsm.TempDir(), Bsm.TempDir(), Bsm.NewDatabase());
        Write(src,
            ("Scripts/s1 - a.sql", "create table a (id int); -- $who$ {x}\n"),
            ("Scripts/Later/s1.sql", "create table l (id int);\n"),
            ("Scripts/s2.sql", "create table b (id int);\n"),
            ("Views/v.sql", "create or replace view v as select 1 as one;\n"));
        var (code, _, err) = Bsm.Run(Bsm.Options(dir, vars: ["who=me"]), g => Commands.ImportDbUp(g, src, fileNames, ["Views/*.sql"], noVariables, false, "postgresql"));
        Assert.True(code == 0, err);
        System.Environment.SetEnvironmentVariable("BSM_LOCAL_PASSWORD", Server.Password);
        // The generated bsm.yaml holds localhost, port 5432 and mydatabase; replacing those exact
        // strings points it at the test server and this test's database, and an absent string is
        // left as it is.
        File.WriteAllText(Path.Combine(dir, "bsm.yaml"), Yaml(dir).Replace("localhost", Server.Host).Replace("port: 5432", $"port: {Server.Port}").Replace("mydatabase", db));
        return (dir, db);
    }

    [Fact]
    public void BaselineFromFlywayChecksChecksums()
    {
        var (dir, db) = ImportFlyway();
        // Flyway's checksums: CRC-32 of the lines without BOM or line breaks; the repeatable's of its rendered text.
        Bsm.Sql(db, "create table a (id int); create table b (id int); create view v as select 'ann'::text as owner;" +
            "create table flyway_schema_history (installed_rank int, version text, script text, checksum int, success boolean);" +
            "insert into flyway_schema_history values (1, '1', 'V1__a.sql', -675207216, true), (2, '1.9', 'V1.9__b.sql', 1398915466, true), (3, null, 'R__v.sql', -2056703292, true);" +
            "create schema other; create table other.hist as select * from flyway_schema_history where false; insert into other.hist values (1, '0', '<< Flyway Schema Creation >>', null, true)");
        // other.hist copies the history table's columns with no rows (where false) and gets only
        // the schema-creation row, so using it as the journal finds nothing to baseline.
        Assert.Contains("nothing to baseline", Baseline(dir, "flyway", "other.hist").Out);
        // The default flyway_schema_history journal baselines V1 and V1.9 and records R__v,
        // leaving V1.10 as the one pending change.
        var (code, output, _) = Baseline(dir, "flyway");
        Assert.True(code == 0 && output.Contains("baselined 2 change(s)") && output.Contains("recorded 1 repeatable(s)"), output);
        Assert.Contains("1 pending", Status(dir));
        // Appending to V1__a's deploy script makes it differ from its journal checksum, so
        // baseline fails naming the Flyway file until skip is set.
        File.AppendAllText(Path.Combine(dir, "changes", "V1__a", "deploy.sql"), "-- edited\n");
        Assert.Contains("V1__a.sql differs", Baseline(dir, "flyway").Err);
        Assert.Equal(0, Baseline(dir, "flyway", skip: true).Code);
    }

    [Fact]
    public void BaselineFromDbUpJournal()
    {
        var (dir, db) = ImportDbUp();
        // The journal row carries an extra App. prefix, yet it matches the first plan change
        // Scripts.Later.s1; Scripts.s1_-_a and Scripts.s2 stay pending.
        Bsm.Sql(db, "create table l (id int); create table schemaversions (schemaversionsid serial, scriptname text, applied timestamp); insert into schemaversions (scriptname) values ('App.Scripts.Later.s1.sql')");
        Assert.Contains("baselined 1 change(s)", Baseline(dir, "dbup").Out);
        Assert.Contains("2 pending", Status(dir));
    }
}

/*
 * Reverts, rebases, repairs and baselines a PostgreSQL project through the async commands.
 * Deployed builds changes t1..tN, each creating a table with revert and verify scripts, tags t1 as
 * v1 and deploys them all. Exists probes the database with to_regclass, and Certified reads the
 * certified flag from status JSON.
 */
using System.Text.Json;
using Badger.SqlMigrate.Cli;

namespace Badger.SqlMigrate.Tests;

public class RevertTests
{
    private static (int Code, string Out, string Err) Run(string dir, Func<GlobalOptions, Task<int>> action, bool json = false, string[]? vars = null) =>
        Bsm.Run(Bsm.Options(dir, json: json, vars: vars), action);

    /// <summary>
    /// yes defaults to true; the first revert below turns it off to see the refusal.
    /// </summary>
    private static Func<GlobalOptions, Task<int>> Revert(string? to = null, int? last = null, bool all = false, string[]? repeatables = null, bool dry = false, bool yes = true, bool drift = false) =>
        g => Commands.Revert(g, to, last, all, repeatables ?? [], dry, yes, drift, default);

    private static Func<GlobalOptions, Task<int>> Deploy() => g => Commands.Deploy(g, null, false, null, null, false, default);

    /// <summary>
    /// to_regclass gives null for a missing table, which the is true pattern turns into false.
    /// </summary>
    private static bool Exists(string db, string name) => Bsm.Sql(db, $"select to_regclass('{name}') is not null") is true;

    private static bool Certified(string dir) => JsonDocument.Parse(Run(dir, g => Commands.Status(g, false, default), json: true).Out).RootElement.GetProperty("certified").GetBoolean();

    // Changes t1..tN creating their tables, t1 tagged @v1, all deployed.
    private static (string Dir, string Db) Deployed(int count, string yaml = "")
    {
        var (dir, db) = Bsm.PostgreSqlProject(yaml);
        for (var i = 1; i <= count; i++)
        {
            Bsm.Change(dir, $"t{i}", $"create table t{i} (id int);", $"drop table t{i};", $"select id from t{i};");
            if (i == 1) Bsm.Run(Bsm.Options(dir), g => Commands.Tag(g, "v1"));
        }
        Run(dir, Deploy());
        return (dir, db);
    }

    [Fact]
    public void RevertLastToTagAllAndDryRun()
    {
        var (dir, db) = Deployed(4);
        var (code, _, err) = Run(dir, Revert(last: 1, yes: false));
        // Without yes, the revert is refused, the error mentions --yes, and t4 remains.
        Assert.True(code == 1 && err.Contains("--yes") && Exists(db, "t4"));
        Assert.Equal(0, Run(dir, Revert(all: true, dry: true)).Code);
        Assert.True(Exists(db, "t4"));
        Run(dir, Revert(last: 1));
        Assert.True(!Exists(db, "t4") && Exists(db, "t3"));
        // Reverting to t2 undoes the later changes but keeps t2 itself; @v1 names the tag on t1.
        Run(dir, Revert("t2"));
        Assert.True(!Exists(db, "t3") && Exists(db, "t2"));
        Run(dir, Revert("@v1"));
        Assert.True(!Exists(db, "t2") && Exists(db, "t1"));
        Assert.Equal(0, Run(dir, Revert(all: true)).Code);
        Assert.False(Exists(db, "t1"));
        // With nothing deployed, reverting to t1 fails with code 1.
        Assert.Equal(1, Run(dir, Revert("t1")).Code);
    }

    [Fact]
    public void RevertRepeatableRestoresPreviousDefinition()
    {
        var (dir, db) = Deployed(0);
        var view = Path.Combine(dir, "repeatable/v.sql");
        File.WriteAllText(view, "create or replace view v as select 1 as x;");
        File.WriteAllText(Path.Combine(dir, "repeatable/w.sql"), "create or replace view w as select 1 as x;");
        Run(dir, Deploy());
        File.WriteAllText(view, "create or replace view v as select 2 as x;");
        Run(dir, Deploy());
        // Reverting repeatable v reruns its previous definition, so x is 1 again; w was deployed
        // once and has no previous definition.
        Assert.Equal(0, Run(dir, Revert(repeatables: ["v.sql"])).Code);
        Assert.Equal(1, Bsm.Sql(db, "select x from v"));
        Assert.Contains("no previous definition", Run(dir, Revert(repeatables: ["w.sql"])).Err);
    }

    [Fact]
    public void RebaseRedeploysEditedChanges()
    {
        var (dir, db) = Deployed(3);
        File.WriteAllText(Path.Combine(dir, "changes/t2/deploy.sql"), "create table t2 (id int, extra int);");
        // Rebasing onto t1 reverts and redeploys t2 and t3 with the edited script, leaving the
        // project certified.
        Assert.Equal(0, Run(dir, g => Commands.Rebase(g, "t1", true, false, default)).Code);
        Assert.True(Exists(db, "t3") && Certified(dir));
        Assert.Equal(1L, Bsm.Sql(db, "select count(*) from information_schema.columns where column_name = 'extra'"));
    }

    [Fact]
    public void RepairRecordsEditsWithoutRunning()
    {
        var (dir, _) = Deployed(2);
        File.AppendAllText(Path.Combine(dir, "changes/t1/revert.sql"), "\n-- why");
        // An edit to a revert script alone uncertifies the project.
        Assert.False(Certified(dir));
        // Repair records t1's new hashes with the note "comment" without running any script.
        Assert.Equal(0, Run(dir, g => Commands.Repair(g, ["t1"], false, "comment", false, true, default)).Code);
        Assert.True(Certified(dir));
        Assert.Equal(0, Run(dir, g => Commands.Verify(g, default)).Code);
        Assert.Contains("comment", Run(dir, g => Commands.Log(g, 1, default)).Out);
        foreach (var name in new[] { "t1", "t2" }) File.AppendAllText(Path.Combine(dir, $"changes/{name}/revert.sql"), "\n-- more");
        // With no names and the flag set, both edited changes are repaired in one call.
        var repaired = Run(dir, g => Commands.Repair(g, [], true, null, false, true, default), json: true).Out;
        Assert.Equal(2, JsonDocument.Parse(repaired).RootElement.GetProperty("repaired").GetArrayLength());
        Assert.True(Certified(dir));
    }

    [Fact]
    public void BaselineRecordsExistingTablesThenDeployRunsTheRest()
    {
        var (dir, db) = Bsm.PostgreSqlProject();
        foreach (var name in new[] { "t1", "t2", "t3" }) Bsm.Change(dir, name, $"create table {name} (id int);", $"drop table {name};");
        Bsm.Sql(db, "create table t1 (id int); create table t2 (id int);");
        // t1 and t2 already exist, so baselining up to t2 records them without running them, and
        // deploy runs only t3.
        Assert.Equal(0, Run(dir, g => Commands.Baseline(g, "t2", null, null, false, true, default)).Code);
        var deployed = JsonDocument.Parse(Run(dir, Deploy(), json: true).Out).RootElement.GetProperty("deployed");
        Assert.Equal(["t3"], deployed.EnumerateArray().Select(e => e.GetString()));
        Assert.True(Certified(dir));
    }

    [Fact]
    public void RefusesIrreversibleVariableDriftAndDisallowedRevert()
    {
        var (dir, db) = Deployed(1, "    variables: { who: alice }\n");
        Bsm.Change(dir, "irr", "create table irr (id int);");
        Bsm.Change(dir, "d", "create table d (id int);", "drop table d; -- {who}");
        Run(dir, Deploy());
        // irr has no revert script, and the refusal comes before anything runs, so d still exists.
        Assert.Contains("'irr' cannot be reverted", Run(dir, Revert(all: true)).Err);
        Assert.True(Exists(db, "d"));
        // d's revert uses {who}, and a different command-line value from the one at deploy needs
        // --allow-variable-drift.
        Assert.Contains("--allow-variable-drift", Run(dir, Revert(last: 1), vars: ["who=bob"]).Err);
        Assert.Equal(0, Run(dir, Revert(last: 1, drift: true), vars: ["who=bob"]).Code);
        Assert.False(Exists(db, "d"));
        File.AppendAllText(Path.Combine(dir, "bsm.yaml"), "    allowRevert: false\n");
        // With allowRevert: false appended to the environment, the next revert is refused and irr
        // remains.
        Assert.Contains("allowRevert: false", Run(dir, Revert(last: 1)).Err);
        Assert.True(Exists(db, "irr"));
    }
}

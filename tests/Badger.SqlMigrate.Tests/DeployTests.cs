using System.Text.Json;
using Badger.SqlMigrate.Cli;
using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Tests;

public class DeployTests
{
    private static (int Code, string Out, string Err) Run(string dir, Func<GlobalOptions, Task<int>> action, bool json = false, string? env = null, bool claim = false) =>
        Bsm.Run(Bsm.Options(dir, env, json, claim: claim), action);

    private static Func<GlobalOptions, Task<int>> Deploy(string? to = null, OrderingPolicy? order = null, bool dry = false, string? script = null, bool yes = false) =>
        g => Commands.Deploy(g, to, dry, script, order, yes, default);

    private static JsonElement Json(string dir, Func<GlobalOptions, Task<int>> action) => JsonDocument.Parse(Run(dir, action, json: true).Out).RootElement;

    private static Func<GlobalOptions, Task<int>> Status(bool exitCode = false) => g => Commands.Status(g, exitCode, default);

    /// <summary>
    /// to_regclass yields null for a missing relation. "is true" turns null, or any other non-true
    /// result, into false.
    /// </summary>
    private static bool Exists(string db, string name) => Bsm.Sql(db, $"select to_regclass('{name}') is not null") is true;

    // Changes t1..tN, each creating its table; t1 is tagged @v1.
    private static (string Dir, string Db) Project(int count, string yaml = "")
    {
        var (dir, db) = Bsm.PostgreSqlProject(yaml);
        for (var i = 1; i <= count; i++)
        {
            Bsm.Change(dir, $"t{i}", $"create table t{i} (id int);", $"drop table t{i};", $"select id from t{i};");
            // Tagged right after t1 is added, so @v1 names t1 and not a later change.
            if (i == 1) Bsm.Run(Bsm.Options(dir), g => Commands.Tag(g, "v1"));
        }
        return (dir, db);
    }

    [Fact]
    public void DeployDryRunScriptTargetsAndNoTransactionChange()
    {
        var (dir, db) = Project(3);
        Assert.Equal(0, Run(dir, Deploy(dry: true)).Code);
        // A dry run must create neither the change's table nor the bsm.changes journal.
        Assert.False(Exists(db, "t1") || Exists(db, "bsm.changes"));
        var script = Path.Combine(dir, "out.sql");
        Run(dir, Deploy("t2", script: script));
        Assert.Matches(@"(?s)create table t1.*create table t2", File.ReadAllText(script));
        Assert.DoesNotContain("t3", File.ReadAllText(script));
        // Writing the script touched nothing, so deploying to @v1 still starts from an empty
        // database.
        Run(dir, Deploy("@v1"));
        Assert.True(Exists(db, "t1") && !Exists(db, "t2"));
        Run(dir, Deploy("t2"));
        Assert.True(Exists(db, "t2") && !Exists(db, "t3"));
        Assert.Equal(1, Run(dir, Deploy("@nope")).Code);
        // PostgreSQL refuses create index concurrently inside a transaction block. The deploy
        // succeeding shows a noTx change runs outside one.
        Bsm.Change(dir, "ix", "create index concurrently ix_t1 on t1 (id);", noTx: true);
        Assert.Equal(0, Run(dir, Deploy()).Code);
        Assert.True(Exists(db, "t3") && Exists(db, "ix_t1"));
    }

    [Fact]
    public void StatusLogDoctorAndEnvironmentCommands()
    {
        var (dir, _) = Project(2);
        // With exitCode set, Status returns 3 while changes are pending and 0 once up to date.
        Assert.Equal(3, Run(dir, Status(true)).Code);
        Run(dir, Deploy());
        Assert.Equal(0, Run(dir, Status(true)).Code);
        var status = Json(dir, Status());
        Assert.True(status.GetProperty("upToDate").GetBoolean() && status.GetProperty("certified").GetBoolean());
        Assert.Equal(1, Json(dir, g => Commands.Log(g, 1, default)).GetArrayLength());
        Assert.Contains("connection ok", Run(dir, g => Commands.Doctor(g, default)).Out);
        Assert.Equal(0, Run(dir, g => Commands.EnvStatus(g, default)).Code);
        Assert.Equal(0, Run(dir, g => Commands.EnvProvision(g, true, false, false, default)).Code);
    }

    /// <summary>
    /// Editing deploy.sql leaves the schema as deployed, so DiffSchema returns 0. Only hand-run SQL
    /// makes it return 3.
    /// </summary>
    [Theory]
    [InlineData("", "drop table t1; create table t1 (x int);", "t1: verify.sql failed")]
    [InlineData("-- edited", "", "t1: deploy.sql was edited after deploy")]
    [InlineData("", "alter table t2 add column x int;", "schema drifted")]
    public void VerifyAndDiffSchemaFindProblems(string deployEdit, string handSql, string problem)
    {
        var (dir, db) = Project(2);
        Run(dir, Deploy());
        Assert.Equal(0, Run(dir, g => Commands.Verify(g, default)).Code);
        File.AppendAllText(Path.Combine(dir, "changes/t1/deploy.sql"), deployEdit);
        if (handSql.Length > 0) Bsm.Sql(db, handSql);
        var (code, _, err) = Run(dir, g => Commands.Verify(g, default));
        Assert.True(code == 1 && err.Contains(problem), err);
        Assert.Equal(handSql.Length > 0 ? 3 : 0, Run(dir, g => Commands.DiffSchema(g, null, true, null, default)).Code);
    }

    [Fact]
    public void ProtectedEnvironmentNeedsYes()
    {
        // The four-space indent puts protected under the test environment.
        var (dir, db) = Project(1, "    protected: true\n");
        var (code, _, err) = Run(dir, Deploy());
        Assert.True(code == 1 && err.Contains("--yes") && !Exists(db, "t1"));
        Assert.Equal(0, Run(dir, Deploy(yes: true)).Code);
    }

    [Fact]
    public void StrictRefusesOutOfOrderAndDependencyRecordsIt()
    {
        var (dir, db) = Project(1);
        Run(dir, Deploy());
        Bsm.Change(dir, "early", "create table early (id int);");
        var plan = Path.Combine(dir, "bsm.plan");
        var lines = File.ReadAllLines(plan);
        // Moves the last plan line, the just-added 'early', to the top, so it is planned before
        // the already deployed t1.
        File.WriteAllLines(plan, lines.SkipLast(1).Prepend(lines[^1]));
        var (code, _, err) = Run(dir, Deploy(order: OrderingPolicy.Strict));
        Assert.True(code == 1 && err.Contains("'early'") && err.Contains("'t1'") && !Exists(db, "early"), err);
        Assert.Equal(0, Run(dir, Deploy(order: OrderingPolicy.Dependency)).Code);
        var status = Json(dir, Status());
        // changes[0] is 'early', the first change in the plan.
        Assert.True(status.GetProperty("changes")[0].GetProperty("outOfOrder").GetBoolean());
        Assert.False(status.GetProperty("certified").GetBoolean());
    }

    [Fact]
    public void FailingChangeRollsBackAndIsLogged()
    {
        var (dir, db) = Project(1);
        // The change fails on its second statement. Its first statement's table must roll back
        // with it, while t1 from the earlier deploy stays.
        Bsm.Change(dir, "bad", "create table bad (id int);\nselect 1/0;");
        var (code, _, err) = Run(dir, Deploy());
        Assert.True(code == 1 && err.Contains("bad:") && err.Contains("division by zero"), err);
        Assert.True(Exists(db, "t1") && !Exists(db, "bad"));
        Assert.Contains(" fail ", Run(dir, g => Commands.Log(g, 1, default)).Out);
    }

    [Fact]
    public void RepeatableRunsOnlyWhenChanged()
    {
        var (dir, _) = Project(0);
        var view = Path.Combine(dir, "repeatable/v.sql");
        File.WriteAllText(view, "create or replace view v as select 1 as x;");
        // Counts the repeatables one deploy applied: 1 when new, 0 when unchanged, 1 again after
        // the text changes.
        int Applied() => Json(dir, Deploy()).GetProperty("repeatables").GetArrayLength();
        Assert.Equal(1, Applied());
        Assert.Equal(0, Applied());
        File.WriteAllText(view, "create or replace view v as select 2 as x;");
        Assert.Equal(1, Applied());
    }

    [Fact]
    public void OtherEnvironmentMustClaimTheDatabase()
    {
        // other extends test and so reaches the same database. After the first deploy it is
        // recorded as test's until other deploys with claim.
        var (dir, _) = Project(1, "  other:\n    extends: test\n");
        Run(dir, Deploy());
        var (code, _, err) = Run(dir, Deploy(), env: "other");
        Assert.True(code == 1 && err.Contains("belongs to environment 'test'"));
        Assert.Equal(0, Run(dir, Deploy(), env: "other", claim: true).Code);
        Assert.Equal("other", Json(dir, Status()).GetProperty("recordedEnvironment").GetString());
    }
}

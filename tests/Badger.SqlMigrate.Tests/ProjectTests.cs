/*
 * Covers project commands that need no database, plan file parsing, chain ids and the script
 * preprocessor. Init makes a postgresql project in a new temp folder, and Run keeps only the exit
 * code.
 */
using System.Text.Json;
using Badger.SqlMigrate.Cli;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Preprocessing;
using Badger.SqlMigrate.Core.Project;

namespace Badger.SqlMigrate.Tests;

public class ProjectTests
{
    private static string Init()
    {
        var dir = Bsm.TempDir();
        Bsm.Run(Bsm.Options(dir), g => Commands.Init(g, "postgresql"));
        return dir;
    }

    private static int Run(string dir, Func<GlobalOptions, int> action) => Bsm.Run(Bsm.Options(dir), action).Code;

    [Fact]
    public void AddWritesTheLineAndRefusesBadNamesWritingNothing()
    {
        var dir = Init();
        Run(dir, g => Commands.Add(g, "a", [], null, false, false));
        Assert.Equal(0, Run(dir, g => Commands.Add(g, "b", ["a"], "why", true, true)));
        var before = File.ReadAllText(Path.Combine(dir, "bsm.plan"));
        // Both flags true add !notx and !irreversible, and the note ends b's line after two spaces
        // and a #.
        Assert.Matches(@"\na @\S+ \S+\nb \[a\] !notx !irreversible @\S+ \S+  # why\n$", before);
        // The name "..", the existing name a, and an unknown requirement are each refused with
        // code 1.
        foreach (var (name, requires) in new[] { ("..", "a"), ("a", "a"), ("c", "nope") })
            Assert.Equal(1, Run(dir, g => Commands.Add(g, name, [requires], null, false, false)));
        // After the refusals, the plan is byte-identical and no change folder exists.
        Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "bsm.plan")));
        Assert.False(Directory.Exists(Path.Combine(dir, "changes/c")));
    }

    [Fact]
    public void TagRefusesEmptyPlanAndTakenTag()
    {
        var dir = Init();
        Assert.Equal(1, Run(dir, g => Commands.Tag(g, "v1")));
        Bsm.Change(dir, "a", "");
        // The calls run in order: the first v1 tag succeeds and the second is refused.
        Assert.Equal([0, 1], new[] { 0, 1 }.Select(_ => Run(dir, g => Commands.Tag(g, "v1"))));
    }

    [Fact]
    public void ReworkAddsNextRevision()
    {
        var dir = Init();
        Bsm.Change(dir, "t", "");
        Assert.Equal([0, 0], new[] { 0, 1 }.Select(_ => Run(dir, g => Commands.Rework(g, "t", null, null))));
        Assert.Equal(["t", "t-v2", "t-v3"], PlanFile.Load(Path.Combine(dir, "bsm.plan")).Changes.Select(c => c.Name));
    }

    [Fact]
    public void PlanShowJsonListsHashesChainIdsTagsAndHead()
    {
        var dir = Init();
        Bsm.Change(dir, "a", "");
        Run(dir, g => Commands.Tag(g, "v1"));
        Bsm.Change(dir, "b", "");
        var json = JsonDocument.Parse(Bsm.Run(Bsm.Options(dir, json: true), Commands.PlanShow).Out).RootElement;
        var (a, b) = (json.GetProperty("changes")[0], json.GetProperty("changes")[1]);
        // The first change carries tag v1 and a 64-character hash; head equals the last change's
        // chainId.
        Assert.Equal(("v1", 64), (a.GetProperty("tags")[0].GetString(), a.GetProperty("hash").GetString()!.Length));
        Assert.Equal(b.GetProperty("chainId").GetString(), json.GetProperty("head").GetString());
    }

    [Fact]
    public void PlanLinesRoundTripAndMalformedLinesNameTheirLine()
    {
        var dir = Bsm.TempDir();
        var change = new PlanChange("b", ["a"], ChangeFlags.NoTransaction, new DateTimeOffset(2026, 12, 14, 0, 19, 33, TimeSpan.Zero), "ann", "a # note", 0);
        // In the written plan, a comment, a and the formatted b are followed by @v1 tagging b.
        // Five malformed rows follow: an unclosed bracket, an unknown flag, a repeated tag, an
        // unknown requirement and a bad tag name.
        File.WriteAllText(Path.Combine(dir, "bsm.plan"), "# c\na\n" + PlanFile.FormatChange(change) + "\n@v1\nc [a\nd !oops\n@v1\ne [zz]\n@bad/\n");
        var plan = PlanFile.Load(Path.Combine(dir, "bsm.plan"));
        var b = plan.Changes[1];
        // Line is zeroed because the loaded change records its plan row; the note containing #
        // survives the round trip.
        Assert.Equal(PlanFile.FormatChange(change), PlanFile.FormatChange(b with { Line = 0 }));
        Assert.Equal((3, "v1"), (b.Line, string.Join(",", b.Tags)));
        // The third word of each problem is its plan row number followed by a colon.
        Assert.Equal(["5:", "6:", "7:", "8:", "9:"], plan.Problems.Select(p => p.Split(' ')[2]));
    }

    [Fact]
    public void ChainIdsFollowScriptChanges()
    {
        var dir = Init();
        foreach (var n in new[] { "a", "b", "c" }) Bsm.Change(dir, n, "select 1;", "select 2;");
        var before = MigrationProject.Load(dir, "postgresql", null, null).Changes;
        // Text moved from revert to deploy.
        File.WriteAllText(Path.Combine(dir, "changes/b/deploy.sql"), "select 1;select 2;");
        File.WriteAllText(Path.Combine(dir, "changes/b/revert.sql"), "");
        var after = MigrationProject.Load(dir, "postgresql", null, null).Changes;
        Assert.Equal((before[0].ChainId, before[2].ScriptHash), (after[0].ChainId, after[2].ScriptHash));
        Assert.All([1, 2], i => Assert.NotEqual(before[i].ChainId, after[i].ChainId));
    }

    [Fact]
    public void VariablesResolveAndLiteralsEscape()
    {
        var env = new DeploymentEnvironment { Name = "dev", Variables = new Dictionary<string, string> { ["s"] = "yaml", ["g"] = "hi {s}" } };
        ScriptPreprocessor Make(UnknownVariablePolicy unknown) =>
            new(env, "db1", new Actor("u", "h", "1"), new Dictionary<string, string> { ["s"] = "cli" }, new PreprocessorOptions { Unknown = unknown });
        var p = Make(UnknownVariablePolicy.Error);
        // {g} gives "hi cli" because the command-line s overrides the yaml one inside nested
        // values. {{s}} gives {s}, env and db come from the environment and database, and {1,2} is
        // not a name and stays.
        Assert.Equal("hi cli cli {s} dev db1 {1,2}", p.Process("{g} {var.s} {{s}} {env} {db} {1,2}", "x").Text);
        // The error names the source and the row holding the unknown variable.
        Assert.Contains("x line 2: variable 'nope'", Assert.Throws<MigrationException>(() => p.Process("\n{nope}", "x")).Message);
        Assert.Equal("{nope} $(nope)", Make(UnknownVariablePolicy.Keep).Process("{nope} $(nope)", "x").Text);
        // Escaped text processes back to the original, including text that already starts with the
        // preprocess-off directive.
        foreach (var sql in new[] { "{a} {{b}} {{{c}}} {{d} {e}}", "-- bsm:preprocess off\n{z}" })
            Assert.Equal(sql, p.Process(ScriptPreprocessor.EscapeLiteral(sql, true), "x").Text);
        // For this text, escaping prefixes the preprocess-off directive instead of changing the
        // text.
        Assert.Equal("-- bsm:preprocess off\n$(x) {y}", ScriptPreprocessor.EscapeLiteral("$(x) {y}", true));
    }
}

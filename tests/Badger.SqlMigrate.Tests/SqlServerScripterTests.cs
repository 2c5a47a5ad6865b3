/*
 * Tests the SQL Server schema scripter, which compares two text dumps of pipe-separated records
 * and builds deploy and revert scripts, a sorted change summary, data-loss warnings and a
 * data-loss flag. It also checks that add-from-diff reports a server it cannot reach. Dumps are
 * built from record strings, with column records coming from the Column helper.
 */
using Badger.SqlMigrate.Cli;
using Badger.SqlMigrate.Core.Providers;
using Badger.SqlMigrate.Providers.SqlServer.Scripting;

namespace Badger.SqlMigrate.Tests;

public sealed class SqlServerScripterTests
{
    /// <summary>
    /// Shared base options; individual tests derive variants with "with" so this instance is never
    /// changed.
    /// </summary>
    private static readonly SchemaScriptOptions Options = new() { StateSchema = "bsm" };

    // A column line as SqlServerSchemaInspector writes it.
    private static string Column(string table, int ordinal, string name, string type = "int|4|10|0", bool nullable = false, bool identity = false) =>
        $"column|{table}|{ordinal}|{name}|{type}|{(nullable ? 1 : 0)}|{(identity ? 1 : 0)}|||||0|0|||";

    [Fact]
    public void AddFromDiffReportsAnUnreachableServer()
    {
        // The project has an empty plan and points at port 1 with a one-second connect timeout, so
        // the connection fails quickly. The command must exit with 1 and name the target in its
        // error.
        var dir = Bsm.TempDir();
        File.WriteAllText(Path.Combine(dir, "bsm.plan"), "");
        File.WriteAllText(Path.Combine(dir, "bsm.yaml"), """
            provider: sqlserver
            defaultEnvironment: local
            environments:
              local: { host: 127.0.0.1, port: 1, database: app, user: sa, password: x, connectionProperties: { Connect Timeout: 1 } }
            """);

        var (code, _, err) = Bsm.Run(Bsm.Options(dir), g => Commands.AddFromDiff(g, "x", [], null, null, false, [], false, true, CancellationToken.None));
        Assert.Equal(1, code);
        Assert.Contains("Could not connect to sqlserver://127.0.0.1:1/app", err);
    }

    [Fact]
    public void ScriptsTablesColumnsAndViewsBothWays()
    {
        // These records are the same on both sides, so they add nothing to the summary. Tables use
        // object type "U " and views "V ".
        string[] common = ["object|U |dbo.person", Column("dbo.person", 1, "id", identity: true), "index|dbo.person|PK_person|CLUSTERED|1|1|0||id"];
        var from = string.Join('\n', [.. common,
            Column("dbo.person", 2, "nickname", "nvarchar|100|0|0", nullable: true), Column("dbo.person", 3, "born", "date|3|10|0"),
            "module|V |dbo.adults|CREATE VIEW dbo.adults AS\nSELECT id FROM dbo.person", "object|V |dbo.adults"]);
        // In the new dump "born" moves from ordinal 3 to 2 with no other change. The expected
        // summary has no entry for it, so an ordinal shift alone is not listed.
        var to = string.Join('\n', [.. common,
            Column("dbo.person", 2, "born", "date|3|10|0"),
            "module|V |dbo.adults|CREATE VIEW dbo.adults AS\nSELECT id, born FROM dbo.person", "object|V |dbo.adults",
            "object|U |dbo.order", Column("dbo.order", 1, "id", identity: true), Column("dbo.order", 2, "product_id"),
            "index|dbo.order|PK_order|CLUSTERED|1|1|0||id", "fk|dbo.order|FK_order_product|dbo.product|CASCADE|NO_ACTION|0|0|product_id->id",
            "object|U |dbo.product", Column("dbo.product", 1, "id"), "index|dbo.product|<system>|CLUSTERED|1|1|0||id"]);

        var script = SqlServerScripter.Script(from, to, Options);

        // Summary entries are sorted by kind, then by name, whatever their sign. That is why "-
        // column dbo.person.nickname" falls between added columns. An index named <system> carries
        // its column list in parentheses.
        Assert.Equal(["+ column dbo.order.id", "+ column dbo.order.product_id", "- column dbo.person.nickname", "+ column dbo.product.id",
            "+ fk dbo.order.FK_order_product", "+ index dbo.order.PK_order", "+ index dbo.product.<system> (id)", "~ module dbo.adults",
            "+ object dbo.order", "+ object dbo.product"], script.Summary);
        Assert.True(script.DataLoss);
        Assert.Equal(["drops column dbo.person.nickname and its data"], script.Warnings);
        var deploy = script.Deploy;
        Assert.Contains("CREATE TABLE [dbo].[order] (\n    [id] int IDENTITY NOT NULL,\n    [product_id] int NOT NULL\n)\nGO\n", deploy);
        Assert.Contains("ALTER TABLE [dbo].[order] ADD CONSTRAINT [PK_order] PRIMARY KEY CLUSTERED ([id])\nGO\n", deploy);
        // The unnamed <system> key is scripted without a CONSTRAINT clause.
        Assert.Contains("ALTER TABLE [dbo].[product] ADD PRIMARY KEY CLUSTERED ([id])\nGO\n", deploy);
        var fk = deploy.IndexOf("ALTER TABLE [dbo].[order] WITH CHECK ADD CONSTRAINT [FK_order_product] FOREIGN KEY ([product_id]) REFERENCES [dbo].[product] ([id]) ON DELETE CASCADE ON UPDATE NO ACTION\nGO\n");
        // The foreign key must come after product is created, because it references that table.
        Assert.True(fk > deploy.IndexOf("CREATE TABLE [dbo].[product]") && deploy.IndexOf("CREATE TABLE [dbo].[product]") > 0);
        Assert.Contains("ALTER TABLE [dbo].[person] DROP COLUMN [nickname]\nGO\n", deploy);
        Assert.Contains("CREATE OR ALTER VIEW dbo.adults AS\nSELECT id, born FROM dbo.person\nGO\n", deploy);

        var revert = script.Revert;
        // The dump's length of 100 for nickname is scripted as nvarchar(50) when the column is
        // re-added.
        Assert.Contains("ALTER TABLE [dbo].[person] ADD [nickname] nvarchar(50) NULL\nGO\n", revert);
        Assert.Contains("CREATE OR ALTER VIEW dbo.adults AS\nSELECT id FROM dbo.person\nGO\n", revert);
        // On revert the foreign key is dropped before the product table it references.
        Assert.True(revert.IndexOf("DROP TABLE [dbo].[product]") > revert.IndexOf("ALTER TABLE [dbo].[order] DROP CONSTRAINT [FK_order_product]"));
    }

    [Fact]
    public void LeavesOutExcludedAndRepeatableObjects()
    {
        var to = string.Join('\n', "schema|audit", "object|U |audit.log", Column("audit.log", 1, "id"),
            "module|V |dbo.report|CREATE VIEW [dbo].[report] AS SELECT 1 AS x", "object|V |dbo.report");

        // audit.* excludes the whole audit schema. The dbo.report view matches a repeatable
        // script, so it is left out as well. Both sides come out empty.
        var script = SqlServerScripter.Script("", to, Options with { Exclude = ["audit.*"], RepeatableScripts = ["CREATE OR ALTER VIEW report AS SELECT 1 AS x"] });

        Assert.Equal(("", ""), (script.Deploy, script.Revert));
        Assert.Empty(script.Summary);
    }

    /// <summary>
    /// Widening int to bigint, or varchar 20 to nvarchar 40, is not loss. Loss is flagged for a
    /// decimal whose scale rises from 2 to 4 at the same precision, for nvarchar -1 going to 200,
    /// and for bigint going to int.
    /// </summary>
    [Theory]
    [InlineData("int|4|10|0", "bigint|8|19|0", false)]
    [InlineData("varchar|20|0|0", "nvarchar|40|0|0", false)]
    [InlineData("decimal|9|10|2", "decimal|9|10|4", true)]
    [InlineData("nvarchar|-1|0|0", "nvarchar|200|0|0", true)]
    [InlineData("bigint|8|19|0", "int|4|10|0", true)]
    public void FlagsNarrowingTypeChangesAsDataLoss(string fromType, string toType, bool loss)
    {
        var script = SqlServerScripter.Script($"object|U |dbo.t\n{Column("dbo.t", 1, "c", fromType)}", $"object|U |dbo.t\n{Column("dbo.t", 1, "c", toType)}", Options);

        Assert.Equal(loss, script.DataLoss);
        // Every type change is scripted as an in-place ALTER COLUMN, and it is the first deploy
        // statement.
        Assert.StartsWith("ALTER TABLE [dbo].[t] ALTER COLUMN [c] ", script.Deploy);
    }
}

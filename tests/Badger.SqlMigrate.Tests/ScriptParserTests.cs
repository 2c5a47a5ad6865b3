/*
 * Checks how the two dialect parsers cut SQL text and how the linters report rule codes, all on
 * inline scripts with no database. The PostgreSQL splitter is tested on statement start lines, on
 * text that must survive the split unchanged, and on one problem line per unterminated construct.
 * The T-SQL parser is tested on GO separator lines. Each linter case is written as "code:line"
 * pairs in the order they are reported.
 */
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Providers;
using Badger.SqlMigrate.Providers.PostgreSql;
using Badger.SqlMigrate.Providers.SqlServer;

namespace Badger.SqlMigrate.Tests;

public sealed class ScriptParserTests
{
    [Theory]
    [InlineData("select ';';select 2", "1,1")]
    [InlineData("select E'\\';', \";\"; -- ;\n/* /* ; */ ; */\nselect 1", "1,1")]
    [InlineData("do $$;$$;\ndo $b$ $$; $b$;select $1;", "1,1,2")]
    [InlineData("copy t from stdin;\n\\N\t';\n\\.\nselect 1;", "1,4")]
    public void PostgreSqlSplitsAtStatementEnds(string sql, string lines)
    {
        var scan = new PostgreSqlStatementSplitter().Analyze(sql);
        Assert.Empty(scan.Problems);
        Assert.Equal(lines, string.Join(",", scan.Batches.Select(b => b.StartLine)));
        // Joining the batch texts must give back the input exactly, so comments, whitespace and
        // separators stay inside some batch.
        Assert.Equal(sql, string.Concat(scan.Batches.Select(b => b.Text)));
    }

    [Theory]
    [InlineData("select 1;\nselect 'x", 2)]
    [InlineData("select \"x", 1)]
    [InlineData("\n/* /* */", 2)]
    [InlineData("select;\ndo $f$ $$", 2)]
    [InlineData("copy t from stdin;\n1", 1)]
    [InlineData("select 1;\n\\set x 1", 2)]
    public void PostgreSqlReportsUnterminatedText(string sql, int line) =>
        Assert.Equal(line, Assert.Single(new PostgreSqlStatementSplitter().Analyze(sql).Problems).Line);

    [Fact]
    public void TSqlSplitsAtGoLinesOutsideCommentsAndStrings()
    {
        var batches = new TSqlBatchParser().Split("a\n/*\nGO\n*/\ngo -- x\nb 'x\nGO\n'\n  GO 2\nGO\n");
        Assert.Equal([(1, "a\n/*\nGO\n*/\n"), (6, "b 'x\nGO\n'\n"), (6, "b 'x\nGO\n'\n")], batches.Select(b => (b.StartLine, b.Text)));
    }

    [Theory]
    [InlineData(true, false, "vacuum;\n/* commit; */\nselect '\n;commit';\ncommit", "BSM001:1,BSM003:5")]
    [InlineData(true, true, "vacuum;commit;", "")]
    [InlineData(true, false, "select 1;\n\"x;", "BSM005:2")]
    [InlineData(false, false, "select 'commit'\n-- commit\nbackup database d to disk='x'\nsave tran s\nrollback tran s\nGO\ncommit", "BSM001:3,BSM003:7")]
    [InlineData(false, true, "begin tran; reconfigure", "")]
    [InlineData(false, false, "create procedure p as begin tran\nGO\nselect 1 /*", "BSM005:3")]
    public void LintersReportPerRule(bool postgreSql, bool notx, string sql, string expected)
    {
        IScriptLinter linter = postgreSql ? new PostgreSqlLinter() : new TSqlLinter();
        var found = linter.Lint(sql, new LintContext("c", "deploy", notx ? ChangeFlags.NoTransaction : ChangeFlags.None));
        Assert.Equal(expected, string.Join(",", found.Select(d => $"{d.Code}:{d.Line}")));
    }
}

using System.Globalization;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Engine;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer.Scripting;

/// <summary>
/// Scripts the difference of two schemas as T-SQL batches separated by GO lines. The comparison
/// reads only SqlServerSchemaInspector dumps, so it runs without a server.
/// </summary>
public sealed partial class SqlServerScripter : ISchemaScripter
{
    private static readonly SqlServerSchemaInspector Inspector = new();

    // A type change within a row is widening when the new type comes later; lengths, precision and
    // scale are checked apart.
    private static readonly string[][] Widenings = [.. new[]
    {
        "tinyint smallint int bigint decimal numeric", "char varchar nvarchar", "nchar nvarchar", "binary varbinary",
        "real float", "smalldatetime datetime datetime2", "date datetime2",
    }.Select(w => w.Split(' '))];

    public async Task<SchemaScript> ScriptAsync(IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options, CancellationToken cancellationToken)
    {
        var fromDump = await Inspector.CaptureAsync(from, options.StateSchema, cancellationToken).ConfigureAwait(false);
        return Script(fromDump, await Inspector.CaptureAsync(to, options.StateSchema, cancellationToken).ConfigureAwait(false), options);
    }

    /// <summary>What turns the schema of dump <paramref name="from"/> into <paramref name="to"/>'s (Deploy) and back (Revert).</summary>
    public static SchemaScript Script(string from, string to, SchemaScriptOptions options)
    {
        var globs = options.Exclude.Append(options.StateSchema + ".*")
            .Select(g => new Regex("^" + Regex.Escape(g).Replace(@"\*", ".*", StringComparison.Ordinal) + "$", RegexOptions.IgnoreCase)).ToList();
        var owned = options.RepeatableScripts.SelectMany(s => RepeatableRegex().Matches(s))
            .Select(m => (m.Groups["s"].Success ? Unquote(m.Groups["s"].Value) : "dbo") + "." + Unquote(m.Groups["n"].Value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Skip(string owner) => owned.Contains(owner) || globs.Any(g => g.IsMatch(owner));
        var (a, b) = (Read(from, Skip), Read(to, Skip));
        var deploy = Build(a, b);
        return new SchemaScript(deploy.Sql, Build(b, a).Sql, deploy.Summary, deploy.Warnings, deploy.Loss);
    }

    /// <summary>One dump entry: F holds its first line's fields, Owner the schema.name it belongs to ("name." for a schema).</summary>
    private sealed record Item(string Key, string Text, string[] F)
    {
        public string Kind => F[0];

        // Object types are char(2), so one-letter types keep a trailing blank.
        public string Type => F[1].TrimEnd();

        public string Owner => Kind switch { "schema" => F[1] + ".", "module" or "object" => F[2], _ => F[1] };

        public int Ordinal => int.Parse(F[2], CultureInfo.InvariantCulture);

        /// <summary>A table type's columns and checks, which the dump files under the type's TT_name_id table.</summary>
        public List<Item> Parts { get; init; } = [];

        // A column's ordinal shifts when an earlier column goes, and a table type's parts name its
        // generated table, so neither takes part in the comparison.
        public string Compared => Kind == "column"
            ? Text[..Bar(Text, 2)] + Text[Bar(Text, 3)..]
            : Text + string.Concat(Parts.Select(p => "\n" + p.Text.Replace(p.Owner, "", StringComparison.Ordinal)));
    }

    private static Dictionary<string, Item> Read(string dump, Func<string, bool> skip)
    {
        var all = Inspector.Parse(dump).Select(e => new Item(e.Key, e.Text, e.Text.Split('\n')[0].Split('|'))).ToList();
        var tableTypes = all.Where(i => i is { Kind: "object", Type: "TT" }).ToDictionary(i => i.Owner, i => TableTypeRegex().Replace(i.Owner, "$1$2"));
        var items = new Dictionary<string, Item>(StringComparer.Ordinal);
        foreach (var i in all.Where(i => !skip(i.Owner) && !tableTypes.ContainsKey(i.Owner) && i is not { Kind: "object", Type: not "U" }))
        {
            // System-named constraints of one table share a key; what they cover tells them apart.
            var key = i.Key.EndsWith("<system>", StringComparison.Ordinal) ? $"{i.Key} ({(i.Kind == "check" ? i.F[3] : i.F[^1])})" : i.Key;
            items[key] = i with
            {
                Key = key,
                Parts = i is { Kind: "type", F: [.., "1"] } ? [.. all.Where(p => tableTypes.GetValueOrDefault(p.Owner) == i.Owner)] : [],
            };
        }
        return items;
    }

    private static (string Sql, List<string> Summary, List<string> Warnings, bool Loss) Build(Dictionary<string, Item> a, Dictionary<string, Item> b)
    {
        var diffs = SchemaDiff.Compare(Entries(a), Entries(b)).Select(d => (d.Kind, d.Key, Old: a.GetValueOrDefault(d.Key), New: b.GetValueOrDefault(d.Key))).ToList();
        List<string> sql = [], warnings = [];
        var loss = false;
        IEnumerable<Item> Old(string kind, bool changed = true) => diffs.Where(d => d.Old?.Kind == kind && (changed || d.New is null)).Select(d => d.Old!);
        IEnumerable<Item> New(string kind, bool changed = true) => diffs.Where(d => d.New?.Kind == kind && (changed || d.Old is null)).Select(d => d.New!);
        void Lose(string warning) { warnings.Add(warning); loss = true; }
        var dropped = Old("object", false).Select(t => t.Owner).ToHashSet();
        var created = New("object", false).Select(t => t.Owner).ToHashSet();

        // Drops run from what depends on others to what is depended on; a dropped table takes its
        // columns, indexes and checks along.
        foreach (var fk in Old("fk")) sql.Add(DropConstraint(fk.Owner, fk.F[2], "foreign_keys", $"referenced_object_id = OBJECT_ID(N'{Lit(Q(fk.F[3]))}')"));
        foreach (var ck in Old("check").Where(c => !dropped.Contains(c.Owner)))
            sql.Add(DropConstraint(ck.Owner, ck.F[2], "check_constraints", $"definition = N'{Lit(CheckDefinition(ck))}'"));
        foreach (var ix in Old("index").Where(i => !dropped.Contains(i.Owner)))
            sql.Add(ix.F[5] == "1" || ix.F[6] == "1"
                ? DropConstraint(ix.Owner, ix.F[2], "key_constraints", $"type = '{(ix.F[5] == "1" ? "PK" : "UQ")}' AND INDEX_COL(N'{Lit(Q(ix.Owner))}', unique_index_id, 1) = N'{Lit(IndexColumns(ix)[0].Name)}'")
                : $"DROP INDEX {Q1(ix.F[2])} ON {Q(ix.Owner)}");
        foreach (var m in Ordered(Old("module").Where(m => b.GetValueOrDefault(m.Key)?.Type != m.Type)).AsEnumerable().Reverse())
            if (Keyword(m) is { } keyword) sql.Add($"DROP {keyword} {Q(m.Owner)}");
        foreach (var s in Old("synonym")) sql.Add($"DROP SYNONYM {Q(s.Owner)}");
        foreach (var c in Old("column", false).Where(c => !dropped.Contains(c.Owner)))
        {
            sql.AddRange(DropColumn(c));
            if (c.F[11] == "") Lose($"drops column {c.Owner}.{c.F[3]} and its data");
        }
        foreach (var t in Old("object", false)) { sql.Add($"DROP TABLE {Q(t.Owner)}"); Lose($"drops table {t.Owner} and its data"); }
        foreach (var s in Old("sequence")) sql.Add($"DROP SEQUENCE {Q(s.Owner)}");
        foreach (var t in Old("type")) sql.Add($"DROP TYPE {Q(t.Owner)}");
        foreach (var s in Old("schema", false)) sql.Add($"DROP SCHEMA {Q1(s.F[1])}");

        // Creates run from what is depended on to what depends on it.
        foreach (var s in New("schema", false)) sql.Add($"CREATE SCHEMA {Q1(s.F[1])}");
        foreach (var t in New("type"))
            sql.Add(t.F[^1] == "1"
                ? $"CREATE TYPE {Q(t.Owner)} AS TABLE " + Body(t.Parts.Where(p => p.Kind == "column").OrderBy(p => p.Ordinal).Select(Definition)
                    .Concat(t.Parts.Where(p => p.Kind == "check").Select(p => $"{Named(p.F[2])}CHECK {CheckDefinition(p)}")))
                : $"CREATE TYPE {Q(t.Owner)} FROM {TypeName(t.F[2], t.F[3], t.F[4], t.F[5])}{Nullability(t.F[6])}");
        foreach (var s in New("sequence")) sql.Add($"CREATE SEQUENCE {Q(s.Owner)} AS {s.F[2]} START WITH {s.F[3]} INCREMENT BY {s.F[4]} {(s.F[5] == "1" ? "CYCLE" : "NO CYCLE")}");
        foreach (var t in New("object", false))
            sql.Add($"CREATE TABLE {Q(t.Owner)} " + Body(b.Values.Where(c => c.Kind == "column" && c.Owner == t.Owner).OrderBy(c => c.Ordinal).Select(Definition)));
        foreach (var (_, key, o, n) in diffs.Where(d => (d.Old ?? d.New)!.Kind == "column"))
        {
            if (o?.F[16] is { Length: > 0 } || n?.F[16] is { Length: > 0 }) warnings.Add($"{key}: Always Encrypted settings are not scripted; the column is scripted unencrypted.");
            if (n is null || created.Contains(n.Owner)) continue;
            var (table, name) = (Q(n.Owner), Q1(n.F[3]));
            if (o is null) sql.Add($"ALTER TABLE {table} ADD {Definition(n)}");
            else if (o.F[9] != n.F[9] || o.F[11] != n.F[11] || n.F[11] != "")
            {
                // A column cannot be altered into or out of identity or computed, so it is made anew.
                sql.AddRange(DropColumn(o));
                sql.Add($"ALTER TABLE {table} ADD {Definition(n)}");
                if (o.F[11] == "") Lose($"re-creates column {n.Owner}.{n.F[3]}, losing its data");
            }
            else
            {
                var alter = TypeSpec(o) != TypeSpec(n) || o.F[8] != n.F[8];
                // A default blocks ALTER COLUMN, so it is dropped and added back around it.
                var redefault = alter || o.F[12] != n.F[12] || o.F[13] != n.F[13];
                if (redefault && o.F[12] != "") sql.Add(DropDefault(o));
                if (alter) sql.Add($"ALTER TABLE {table} ALTER COLUMN {name} {TypeSpec(n)}{Nullability(n.F[8])}");
                if (o.F[15] != n.F[15]) sql.Add($"ALTER TABLE {table} ALTER COLUMN {name} {(n.F[15] == "1" ? "ADD" : "DROP")} ROWGUIDCOL");
                if (redefault && n.F[12] != "") sql.Add($"ALTER TABLE {table} ADD {Named(n.F[13])}DEFAULT {n.F[12]} FOR {name}");
                if (Narrows(o, n)) Lose($"narrows column {n.Owner}.{n.F[3]} from {TypeSpec(o)} to {TypeSpec(n)}; data may be lost");
            }
        }
        foreach (var m in Ordered(New("module")))
        {
            if (Keyword(m) is null) warnings.Add($"module {m.Owner} of type {m.Type} is not scripted.");
            else sql.Add(SqlServerSchemaInspector.LeadingCreateRegex().Replace(Rest(m.Text, 3), x => x.Groups["lead"].Value + "CREATE OR ALTER ", 1));
        }
        foreach (var s in New("synonym")) sql.Add($"CREATE SYNONYM {Q(s.Owner)} FOR {s.F[2]}");
        foreach (var ix in New("index"))
        {
            if (ix.F[3] is "XML" or "SPATIAL") warnings.Add($"{ix.F[3]} index {ix.Owner}.{ix.F[2]} is not scripted.");
            else sql.Add(CreateIndex(ix));
        }
        foreach (var ck in New("check")) sql.Add(AddConstraint(ck, "CHECK " + CheckDefinition(ck), ck.F[^1] == "1", false));
        foreach (var fk in New("fk"))
        {
            var pairs = fk.F[^1].Split(',').Select(p => p.Split("->")).ToList();
            sql.Add(AddConstraint(fk, $"FOREIGN KEY ({string.Join(", ", pairs.Select(p => Q1(p[0])))}) REFERENCES {Q(fk.F[3])} ({string.Join(", ", pairs.Select(p => Q1(p[1])))})" +
                $" ON DELETE {fk.F[4].Replace('_', ' ')} ON UPDATE {fk.F[5].Replace('_', ' ')}", fk.F[6] == "1", fk.F[7] == "1"));
        }
        foreach (var d in diffs.Where(d => (d.Old ?? d.New)!.Kind is "temporal" or "pfunction" or "pscheme" or "partitioned"))
            warnings.Add($"{d.Key} is not scripted: system versioning and partitioning are left to you.");

        var summary = diffs.Select(d => (d.Kind switch { SchemaDifferenceKind.Added => "+ ", SchemaDifferenceKind.Removed => "- ", _ => "~ " }) + d.Key).ToList();
        return (sql.Count == 0 ? "" : string.Join("\nGO\n", sql) + "\nGO\n", summary, warnings, loss);
    }

    private static IReadOnlyList<SchemaEntry> Entries(Dictionary<string, Item> side) => [.. side.Values.Select(i => new SchemaEntry(i.Key, i.Compared))];

    /// <summary>Modules in an order where each comes after the others its definition names.</summary>
    private static List<Item> Ordered(IEnumerable<Item> items)
    {
        var modules = items.ToList();
        var done = new List<Item>();
        void Visit(Item m, HashSet<Item> path)
        {
            if (done.Contains(m) || !path.Add(m)) return;
            var definition = Rest(m.Text, 3);
            foreach (var d in modules)
                if (d != m && d.Owner[(d.Owner.IndexOf('.') + 1)..] is var name && definition.Contains(name, StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(definition, $@"\b{Regex.Escape(name)}\b", RegexOptions.IgnoreCase)) Visit(d, path);
            done.Add(m);
        }
        foreach (var m in modules) Visit(m, []);
        return done;
    }

    private static string? Keyword(Item module) => module.Type switch
    {
        "V" => "VIEW",
        "P" => "PROCEDURE",
        "FN" or "IF" or "TF" => "FUNCTION",
        "TR" => "TRIGGER",
        _ => null,
    };

    private static string Definition(Item c) => c.F[11] != ""
        ? $"{Q1(c.F[3])} AS {c.F[11]}"
        : $"{Q1(c.F[3])} {TypeSpec(c)}{(c.F[9] == "1" ? " IDENTITY" : "")}{(c.F[15] == "1" ? " ROWGUIDCOL" : "")}{Nullability(c.F[8])}{(c.F[12] == "" ? "" : $" {Named(c.F[13])}DEFAULT {c.F[12]}")}";

    private static string TypeSpec(Item c) =>
        TypeName(c.F[4], c.F[5], c.F[6], c.F[7]) + (c.F[10] == "" ? "" : " COLLATE " + c.F[10]) + (c.F[14] == "1" ? " SPARSE" : "");

    private static string TypeName(string type, string length, string precision, string scale) => type switch
    {
        "varchar" or "char" or "varbinary" or "binary" => $"{type}({(length == "-1" ? "max" : length)})",
        "nvarchar" or "nchar" => $"{type}({(length == "-1" ? "max" : (int.Parse(length, CultureInfo.InvariantCulture) / 2).ToString(CultureInfo.InvariantCulture))})",
        "decimal" or "numeric" => $"{type}({precision}, {scale})",
        "datetime2" or "time" or "datetimeoffset" => $"{type}({scale})",
        _ => type,
    };

    private static bool Narrows(Item o, Item n)
    {
        static int N(string v) => v == "-1" ? int.MaxValue : int.Parse(v, CultureInfo.InvariantCulture);
        var widens = o.F[4] == n.F[4] || Widenings.Any(w => Array.IndexOf(w, o.F[4]) is >= 0 and var i && Array.IndexOf(w, n.F[4]) > i);
        return !widens || N(n.F[5]) < N(o.F[5]) || N(n.F[7]) < N(o.F[7]) || N(n.F[6]) - N(n.F[7]) < N(o.F[6]) - N(o.F[7]);
    }

    private static List<(string Name, bool Descending, bool Included)> IndexColumns(Item ix) =>
        [.. ix.F[^1].Split(',').Select(c => (c.Replace(" INCLUDE", "").Replace(" DESC", ""), c.Contains(" DESC"), c.EndsWith(" INCLUDE")))];

    private static string CreateIndex(Item ix)
    {
        var (f, columnstore) = (ix.F, ix.F[3].EndsWith("COLUMNSTORE", StringComparison.Ordinal));
        // Columnstore indexes list their columns without a key order.
        string List(bool included) => string.Join(", ", IndexColumns(ix).Where(c => columnstore || c.Included == included).Select(c => Q1(c.Name) + (c.Descending ? " DESC" : "")));
        if (f[5] == "1" || f[6] == "1") return $"ALTER TABLE {Q(ix.Owner)} ADD {Named(f[2])}{(f[5] == "1" ? "PRIMARY KEY" : "UNIQUE")} {f[3]} ({List(false)})";
        return $"CREATE {(f[4] == "1" ? "UNIQUE " : "")}{f[3]} INDEX {Q1(f[2])} ON {Q(ix.Owner)}" + (f[3] == "CLUSTERED COLUMNSTORE" ? "" : $" ({List(false)})")
            + (!columnstore && List(true) is { Length: > 0 } included ? $" INCLUDE ({included})" : "") + (f[7] == "" ? "" : " WHERE " + f[7]);
    }

    private static string AddConstraint(Item i, string constraint, bool disabled, bool untrusted)
    {
        var sql = $"ALTER TABLE {Q(i.Owner)} WITH {(disabled || untrusted ? "NOCHECK" : "CHECK")} ADD {Named(i.F[2])}{constraint}";
        return disabled && i.F[2] != "<system>" ? $"{sql};\nALTER TABLE {Q(i.Owner)} NOCHECK CONSTRAINT {Q1(i.F[2])};" : sql;
    }

    private static string DropConstraint(string owner, string name, string view, string match) => name != "<system>"
        ? $"ALTER TABLE {Q(owner)} DROP CONSTRAINT {Q1(name)}"
        // A system-made name differs from database to database, so it is looked up where the script runs.
        : $"DECLARE @name sysname = (SELECT TOP (1) name FROM sys.{view} WHERE parent_object_id = OBJECT_ID(N'{Lit(Q(owner))}') AND is_system_named = 1 AND {match});\n" +
          $"IF @name IS NOT NULL EXEC (N'ALTER TABLE {Lit(Q(owner))} DROP CONSTRAINT ' + QUOTENAME(@name));";

    private static string DropDefault(Item c) =>
        DropConstraint(c.Owner, c.F[13], "default_constraints", $"parent_column_id = COLUMNPROPERTY(OBJECT_ID(N'{Lit(Q(c.Owner))}'), N'{Lit(c.F[3])}', 'ColumnId')");

    private static string[] DropColumn(Item c)
    {
        var drop = $"ALTER TABLE {Q(c.Owner)} DROP COLUMN {Q1(c.F[3])}";
        return c.F[12] == "" ? [drop] : [DropDefault(c), drop];
    }

    private static string CheckDefinition(Item ck) => Rest(ck.Text, 3)[..Rest(ck.Text, 3).LastIndexOf('|')];

    private static string Body(IEnumerable<string> lines) => "(\n    " + string.Join(",\n    ", lines) + "\n)";

    private static string Named(string name) => name == "<system>" ? "" : $"CONSTRAINT {Q1(name)} ";

    private static string Nullability(string nullable) => nullable == "1" ? " NULL" : " NOT NULL";

    private static string Q1(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    private static string Q(string owner) => Q1(owner[..owner.IndexOf('.')]) + "." + Q1(owner[(owner.IndexOf('.') + 1)..]);

    private static string Lit(string text) => text.Replace("'", "''", StringComparison.Ordinal);

    private static string Unquote(string name) => name[0] is '[' or '"' ? name[1..^1] : name;

    private static int Bar(string text, int n)
    {
        var at = -1;
        while (n-- > 0) at = text.IndexOf('|', at + 1);
        return at;
    }

    private static string Rest(string text, int bars) => text[(Bar(text, bars) + 1)..];

    [GeneratedRegex(@"\bCREATE\s+(?:OR\s+ALTER\s+)?(?:VIEW|PROC(?:EDURE)?|FUNCTION|TRIGGER)\s+(?:(?<s>\[[^\]]+\]|""[^""]+""|\w+)\s*\.\s*)?(?<n>\[[^\]]+\]|""[^""]+""|\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex RepeatableRegex();

    // Table types appear in sys.objects as TT_<name>_<object id in hex>.
    [GeneratedRegex(@"^([^.]*\.)TT_(.*)_[0-9A-F]{8}$")]
    private static partial Regex TableTypeRegex();
}

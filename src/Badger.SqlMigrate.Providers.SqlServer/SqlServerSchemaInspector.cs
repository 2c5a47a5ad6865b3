/*
 * Builds, and later reads back, a text fingerprint of a SQL Server database's schema. CaptureAsync
 * runs the Sql query with the state schema excluded and partition boundaries switched on or off by
 * the session's fingerprint settings. It then runs AnonymousHistorySql and rewrites engine-named
 * history tables to names derived from their parent tables. Each line has its line endings unified
 * and, for modules, its CREATE header normalized through TrimDefinition and NormalizeDefinition
 * before the lines are sorted and joined by newlines. Parse hands such a dump to SchemaEntry.Split
 * with the Kinds tags, and Entry turns each group of lines into a summary and its full text.
 */
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.SqlServer;

/// <summary>
/// Captures the SQL Server schema fingerprint. One query lists every user-owned object as a line.
/// The lines are sorted ordinally, and system-named constraints are spelled out as
/// <c>&lt;system&gt;</c>. <see cref="Parse"/> regroups the dump into entries. Programmable
/// modules compare by their <c>sys.sql_modules</c> definition.
/// </summary>
public sealed partial class SqlServerSchemaInspector : ISchemaInspector
{
    public int FormatVersion => 2;

    private const string Sql = """
        SELECT CONCAT(N'schema|' COLLATE Latin1_General_BIN2, s.name) AS line
        FROM sys.schemas s
        WHERE s.schema_id > 4 AND s.schema_id < 16384 AND s.name <> @state

        UNION ALL
        SELECT CONCAT(N'column|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|', ROW_NUMBER() OVER (PARTITION BY c.object_id ORDER BY c.column_id), '|', c.name, '|', TYPE_NAME(c.user_type_id),
               '|', c.max_length, '|', c.precision, '|', c.scale, '|', c.is_nullable, '|', c.is_identity,
               '|', ISNULL(c.collation_name, ''), '|', ISNULL(cc.definition, ''), '|', ISNULL(dc.definition, ''),
               '|', CASE WHEN dc.is_system_named = 1 THEN '<system>' ELSE ISNULL(dc.name, '') END,
               '|', c.is_sparse, '|', c.is_rowguidcol, '|', ISNULL(c.encryption_type_desc, ''), '|', ISNULL(c.encryption_algorithm_name, ''), '|', ISNULL(cek.name, ''),
               CASE WHEN c.generated_always_type <> 0 THEN CONCAT('|', c.generated_always_type_desc, CASE WHEN c.is_hidden = 1 THEN '|hidden' ELSE '' END) ELSE '' END)
        FROM sys.columns c
        JOIN sys.objects o ON o.object_id = c.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
        LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
        LEFT JOIN sys.column_encryption_keys cek ON cek.column_encryption_key_id = c.column_encryption_key_id
        WHERE o.type IN ('U', 'TT') AND o.is_ms_shipped = 0 AND s.name <> @state

        UNION ALL
        SELECT CONCAT(N'index|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|',
               CASE WHEN kc.is_system_named = 1 THEN '<system>' ELSE i.name END,
               '|', i.type_desc, '|', i.is_unique, '|', i.is_primary_key, '|', i.is_unique_constraint, '|', ISNULL(i.filter_definition, ''),
               '|', STUFF((SELECT CONCAT(',', c.name, CASE WHEN ic.is_descending_key = 1 THEN ' DESC' ELSE '' END, CASE WHEN ic.is_included_column = 1 THEN ' INCLUDE' ELSE '' END)
                           FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                           WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id
                           ORDER BY ic.is_included_column, ic.key_ordinal, c.name
                           FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''))
        FROM sys.indexes i
        JOIN sys.objects o ON o.object_id = i.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
        WHERE i.type > 0 AND o.is_ms_shipped = 0 AND o.type IN ('U', 'V') AND s.name <> @state

        UNION ALL
        SELECT CONCAT(N'fk|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|', CASE WHEN fk.is_system_named = 1 THEN '<system>' ELSE fk.name END,
               '|', rs.name, '.', ro.name, '|', fk.delete_referential_action_desc, '|', fk.update_referential_action_desc,
               '|', fk.is_disabled, '|', fk.is_not_trusted,
               '|', STUFF((SELECT CONCAT(',', pc.name, '->', rc.name)
                           FROM sys.foreign_key_columns fkc
                           JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
                           JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
                           WHERE fkc.constraint_object_id = fk.object_id ORDER BY fkc.constraint_column_id
                           FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''))
        FROM sys.foreign_keys fk
        JOIN sys.objects o ON o.object_id = fk.parent_object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        JOIN sys.objects ro ON ro.object_id = fk.referenced_object_id
        JOIN sys.schemas rs ON rs.schema_id = ro.schema_id
        WHERE s.name <> @state

        UNION ALL
        SELECT CONCAT(N'check|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|', CASE WHEN ck.is_system_named = 1 THEN '<system>' ELSE ck.name END, '|', ck.definition, '|', ck.is_disabled)
        FROM sys.check_constraints ck
        JOIN sys.objects o ON o.object_id = ck.parent_object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        WHERE s.name <> @state

        UNION ALL
        SELECT CONCAT(N'module|' COLLATE Latin1_General_BIN2, o.type, '|', s.name, '.', o.name, '|', m.definition)
        FROM sys.sql_modules m
        JOIN sys.objects o ON o.object_id = m.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        WHERE o.is_ms_shipped = 0 AND s.name <> @state

        UNION ALL
        SELECT CONCAT(N'type|' COLLATE Latin1_General_BIN2, s.name, '.', t.name, '|', TYPE_NAME(t.system_type_id), '|', t.max_length, '|', t.precision, '|', t.scale, '|', t.is_nullable, '|', t.is_table_type)
        FROM sys.types t
        JOIN sys.schemas s ON s.schema_id = t.schema_id
        WHERE t.is_user_defined = 1 AND s.name <> @state

        UNION ALL
        SELECT CONCAT(N'sequence|' COLLATE Latin1_General_BIN2, s.name, '.', sq.name, '|', TYPE_NAME(sq.user_type_id), '|', CAST(sq.start_value AS nvarchar(64)), '|', CAST(sq.increment AS nvarchar(64)), '|', sq.is_cycling)
        FROM sys.sequences sq
        JOIN sys.schemas s ON s.schema_id = sq.schema_id
        WHERE s.name <> @state

        UNION ALL
        SELECT CONCAT(N'synonym|' COLLATE Latin1_General_BIN2, s.name, '.', sy.name, '|', sy.base_object_name)
        FROM sys.synonyms sy
        JOIN sys.schemas s ON s.schema_id = sy.schema_id
        WHERE s.name <> @state

        UNION ALL
        SELECT CONCAT(N'temporal|' COLLATE Latin1_General_BIN2, s.name, '.', t.name, '|', t.temporal_type_desc, '|', sc.name, '|', ec.name,
               '|', ISNULL(hs.name + '.' + h.name, ''), '|', ISNULL(CONVERT(nvarchar(20), t.history_retention_period), ''), '|', ISNULL(t.history_retention_period_unit_desc, ''))
        FROM sys.periods p
        JOIN sys.tables t ON t.object_id = p.object_id
        JOIN sys.schemas s ON s.schema_id = t.schema_id
        JOIN sys.columns sc ON sc.object_id = p.object_id AND sc.column_id = p.start_column_id
        JOIN sys.columns ec ON ec.object_id = p.object_id AND ec.column_id = p.end_column_id
        LEFT JOIN sys.tables h ON h.object_id = t.history_table_id
        LEFT JOIN sys.schemas hs ON hs.schema_id = h.schema_id
        WHERE s.name <> @state

        UNION ALL
        SELECT CONCAT(N'pfunction|' COLLATE Latin1_General_BIN2, pf.name, '|', TYPE_NAME(pp.user_type_id), '|', pp.max_length, '|', pp.precision, '|', pp.scale,
               '|', ISNULL(pp.collation_name, ''), '|', CASE WHEN pf.boundary_value_on_right = 1 THEN 'RIGHT' ELSE 'LEFT' END,
               CASE WHEN @boundaries = 1 THEN CONCAT('|', STUFF((SELECT CONCAT(',', CONVERT(nvarchar(4000), v.value, 126))
                           FROM sys.partition_range_values v WHERE v.function_id = pf.function_id ORDER BY v.boundary_id
                           FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '')) ELSE '' END)
        FROM sys.partition_functions pf
        JOIN sys.partition_parameters pp ON pp.function_id = pf.function_id

        UNION ALL
        SELECT CONCAT(N'pscheme|' COLLATE Latin1_General_BIN2, ps.name, '|', pf.name, '|',
               CASE WHEN @boundaries = 1
                    THEN STUFF((SELECT CONCAT(',', fg.name) FROM sys.destination_data_spaces d JOIN sys.filegroups fg ON fg.data_space_id = d.data_space_id
                                WHERE d.partition_scheme_id = ps.data_space_id ORDER BY d.destination_id
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '')
                    ELSE STUFF((SELECT CONCAT(',', q.name) FROM (SELECT DISTINCT fg.name FROM sys.destination_data_spaces d JOIN sys.filegroups fg ON fg.data_space_id = d.data_space_id
                                WHERE d.partition_scheme_id = ps.data_space_id) q ORDER BY q.name
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '') END)
        FROM sys.partition_schemes ps
        JOIN sys.partition_functions pf ON pf.function_id = ps.function_id

        UNION ALL
        SELECT CONCAT(N'partitioned|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|',
               CASE WHEN i.index_id = 0 THEN '<heap>' WHEN kc.is_system_named = 1 THEN '<system>' ELSE i.name END, '|', ps.name, '|', c.name)
        FROM sys.indexes i
        JOIN sys.partition_schemes ps ON ps.data_space_id = i.data_space_id
        JOIN sys.objects o ON o.object_id = i.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.partition_ordinal = 1
        JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
        LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
        WHERE o.is_ms_shipped = 0 AND s.name <> @state

        UNION ALL
        SELECT CONCAT(N'object|' COLLATE Latin1_General_BIN2, o.type, '|', s.name, '.', o.name)
        FROM sys.objects o
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        WHERE o.is_ms_shipped = 0 AND o.parent_object_id = 0 AND o.type IN ('U', 'V', 'P', 'FN', 'IF', 'TF', 'SO', 'SN', 'TT') AND s.name <> @state;
        """;

    // History tables that the engine named itself; the dump names them after their parent table.
    private const string AnonymousHistorySql = """
        SELECT h.name AS history, CONCAT(s.name, N'.', t.name) AS parent
        FROM sys.tables t
        JOIN sys.tables h ON h.object_id = t.history_table_id
        JOIN sys.schemas s ON s.schema_id = t.schema_id
        WHERE h.name LIKE N'MSSQL[_]TemporalHistoryFor[_]%';
        """;

    /// <summary>
    /// Holds one tag per branch of Sql, fourteen in both, and is passed to SchemaEntry.Split when
    /// parsing dumps; the switch in Entry summarizes the same tags.
    /// </summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "schema", "column", "index", "fk", "check", "module", "type", "sequence",
        "synonym", "temporal", "pfunction", "pscheme", "partitioned", "object"
    };

    public async Task<string> CaptureAsync(IDatabaseSession session, string stateSchema, CancellationToken cancellationToken)
    {
        // The fingerprint settings may leave partition boundary values out of the dump.
        var includeBoundaries = session is not SqlServerSession { Fingerprint: { } fp }
            || fp.PartitionBoundaries != PartitionBoundaries.Ignore;
        var rows = await session.QueryAsync(Sql,
            new Dictionary<string, object?> { ["state"] = stateSchema, ["boundaries"] = includeBoundaries ? 1 : 0 }, cancellationToken).ConfigureAwait(false);
        // Each engine-chosen history name is swapped for MSSQL_TemporalHistoryFor_ plus the
        // parent's schema-qualified name in angle brackets, so the dump carries a name taken from
        // the parent table. A history table of dbo.Orders then reads
        // MSSQL_TemporalHistoryFor_<dbo.Orders> wherever it appears in a line.
        var history = await session.QueryAsync(AnonymousHistorySql, null, cancellationToken).ConfigureAwait(false);
        // Longest history name first, so a shorter name can't replace part of a longer one.
        var renames = history.Select(r => (history: (string)r["history"]!,
                normalized: $"MSSQL_TemporalHistoryFor_<{r["parent"]}>"))
            .OrderByDescending(r => r.history.Length).ToList();

        // The replacement is a plain ordinal substring search over the whole line, so a history
        // name is rewritten inside module text as well as in temporal, object and column lines.
        var lines = rows.Select(r =>
        {
            // CRLF becomes LF, so the same definition stored with either line ending gives the
            // same line; a lone CR is left as it is.
            var line = ((string)r["line"]!).Replace("\r\n", "\n", StringComparison.Ordinal);
            foreach (var (history, normalized) in renames)
                line = line.Replace(history, normalized, StringComparison.Ordinal);
            // Module definitions get their CREATE header normalized.
            return line.StartsWith("module|", StringComparison.Ordinal) ? TrimDefinition(line) : line;
        }).ToList();
        // Sorting here, after the renames and header normalization, orders lines by their final
        // text with ordinal comparison, so the order depends neither on the server's collation nor
        // on the row order of the UNION ALL.
        lines.Sort(StringComparer.Ordinal);
        // An empty result set yields an empty string.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Takes a dump as CaptureAsync returns it; grouping the lines is the work of
    /// SchemaEntry.Split, and each group goes to Entry.
    /// </summary>
    public IReadOnlyList<SchemaEntry> Parse(string dump) => SchemaEntry.Split(dump, Kinds, Entry);

    // An entry's first line names it; the lines after it continue a multi-line definition.
    private static SchemaEntry Entry(List<string> lines)
    {
        // The full text keeps continuation lines, while the summary reads only fields of the first
        // line, and Field returns empty instead of throwing when a line is short. For
        // column|dbo.Orders|2|Total|... the summary is column dbo.Orders.Total, and for
        // index|dbo.Orders|PK_Orders|... it is index dbo.Orders.PK_Orders. A first field outside
        // the cases makes the summary the whole text.
        var all = string.Join('\n', lines);
        var parts = lines[0].Split('|');
        string Field(int i) => i < parts.Length ? parts[i] : string.Empty;
        var summary = parts[0] switch
        {
            "column" => "column " + Field(1) + "." + Field(3),
            "index" or "check" or "fk" or "partitioned" => parts[0] + " " + Field(1) + "." + Field(2),
            "module" or "object" => parts[0] + " " + Field(2),
            "schema" or "type" or "sequence" or "temporal" or "synonym" or "pscheme" or "pfunction" => parts[0] + " " + Field(1),
            _ => all
        };
        return new SchemaEntry(summary, all);
    }

    /// <summary>
    /// Normalizes the definition that follows the third field of a module line, so that
    /// <c>CREATE</c> and <c>CREATE OR ALTER</c> headers fingerprint alike.
    /// </summary>
    private static string TrimDefinition(string line)
    {
        // Module lines are module|type|schema.name|definition, so the definition starts after the
        // third pipe, and later pipes inside the definition are left alone. A line with fewer than
        // three pipes is returned unchanged.
        var index = -1;
        for (var i = 0; i < 3; i++)
        {
            index = line.IndexOf('|', index + 1);
            if (index < 0) return line;
        }

        // As an example, a definition field reading create or alter view dbo.v as select 1 comes
        // back as CREATE view dbo.v as select 1, with the three leading fields untouched.
        return line[..(index + 1)] + NormalizeDefinition(line[(index + 1)..]);
    }

    /// <summary>
    /// Leading whitespace and comments, then a <c>CREATE</c> or <c>CREATE OR ALTER</c> header
    /// of a view, procedure, function or trigger.
    /// </summary>
    [GeneratedRegex(@"\A(?<lead>(?:\s+|--[^\n]*\n|/\*.*?\*/)*)CREATE\s+(?:OR\s+ALTER\s+)?(?=VIEW|PROC|FUNCTION|TRIGGER)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    internal static partial Regex LeadingCreateRegex();

    public static string NormalizeDefinition(string definition) =>
        // The leading trivia stays as written; only the CREATE header spelling is normalized.
        LeadingCreateRegex().Replace(definition.Trim(), m => m.Groups["lead"].Value + "CREATE ", 1);
}

/*
 * Produces a text fingerprint of a PostgreSQL schema from a single catalog query, and splits such
 * a dump back into keyed entries so two dumps can be compared object by object. CaptureAsync binds
 * the state schema and the session's fingerprint settings as parameters. It then normalizes line
 * endings and trailing whitespace, and sorts the rows ordinally, so equal schemas give equal text
 * whatever order the catalog returns. Parse hands the dump to SchemaEntry.Split with the known
 * kinds and Entry. Entry keys each entry by object identity rather than by definition, so the same
 * object pairs up across dumps even when its definition changed.
 */
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Providers.PostgreSql;

/// <summary>
/// Captures the PostgreSQL schema fingerprint: one line per user object (<c>kind|schema.name|fields...</c>), sorted ordinally;
/// definitions from the server's own <c>pg_get_*def</c> functions may span lines. System schemas, the state schema and
/// objects that belong to extensions are left out.
/// </summary>
public sealed class PostgreSqlSchemaInspector : ISchemaInspector
{
    public int FormatVersion => 1;

    private const string Sql = """
        WITH ns AS (
            SELECT n.oid, n.nspname, n.nspacl
            FROM pg_namespace n
            WHERE n.nspname NOT IN ('pg_catalog', 'information_schema') AND n.nspname NOT LIKE 'pg\_toast%' AND n.nspname NOT LIKE 'pg\_temp%'
              AND n.nspname <> @state
              AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_namespace'::regclass AND d.objid = n.oid AND d.deptype = 'e')
        ), rel AS (
            SELECT c.oid, c.relname, c.relkind, c.relacl, c.relpersistence, c.relispartition, c.relpartbound, ns.nspname || '.' || c.relname AS qname
            FROM pg_class c JOIN ns ON ns.oid = c.relnamespace
            WHERE c.relkind IN ('r', 'p', 'v', 'm', 'S', 'f')
              AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_class'::regclass AND d.objid = c.oid AND d.deptype = 'e')
        ), fn AS (
            SELECT p.oid, p.prokind, p.proacl, ns.nspname || '.' || p.proname || '(' || oidvectortypes(p.proargtypes) || ')' AS qname
            FROM pg_proc p JOIN ns ON ns.oid = p.pronamespace
            -- 'i': the constructors PostgreSQL makes for a range type
            WHERE NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_proc'::regclass AND d.objid = p.oid AND d.deptype IN ('e', 'i'))
        ), typ AS (
            SELECT t.oid, t.typtype, t.typacl, t.typbasetype, t.typtypmod, t.typnotnull, t.typdefault, t.typrelid, ns.nspname || '.' || t.typname AS qname
            FROM pg_type t JOIN ns ON ns.oid = t.typnamespace
            WHERE t.typtype IN ('e', 'd', 'c', 'r')
              AND (t.typrelid = 0 OR EXISTS (SELECT 1 FROM pg_class c WHERE c.oid = t.typrelid AND c.relkind = 'c'))
              AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_type'::regclass AND d.objid = t.oid AND d.deptype = 'e')
        )
        SELECT 'schema|' || nspname AS line FROM ns

        UNION ALL
        SELECT concat_ws('|', 'table', qname, CASE relpersistence WHEN 'u' THEN 'unlogged' ELSE '' END, CASE WHEN relkind = 'p' THEN pg_get_partkeydef(oid) ELSE '' END)
        FROM rel WHERE relkind IN ('r', 'p')

        UNION ALL
        SELECT concat_ws('|', 'column', r.qname, row_number() OVER (PARTITION BY a.attrelid ORDER BY a.attnum), a.attname, format_type(a.atttypid, a.atttypmod),
               CASE WHEN a.attnotnull THEN 'not null' ELSE 'null' END,
               CASE WHEN a.attgenerated = '' THEN coalesce(pg_get_expr(ad.adbin, ad.adrelid), '') ELSE '' END,
               CASE a.attidentity WHEN 'a' THEN 'identity always' WHEN 'd' THEN 'identity by default' ELSE '' END,
               CASE WHEN a.attgenerated = '' THEN '' ELSE 'generated ' || pg_get_expr(ad.adbin, ad.adrelid) END)
        FROM rel r
        JOIN pg_attribute a ON a.attrelid = r.oid AND a.attnum > 0 AND NOT a.attisdropped
        LEFT JOIN pg_attrdef ad ON ad.adrelid = a.attrelid AND ad.adnum = a.attnum
        WHERE r.relkind IN ('r', 'p')

        UNION ALL
        SELECT concat_ws('|', 'constraint', r.qname, co.conname, pg_get_constraintdef(co.oid))
        FROM pg_constraint co JOIN rel r ON r.oid = co.conrelid
        WHERE co.contype IN ('p', 'u', 'c', 'f', 'x')

        UNION ALL
        SELECT concat_ws('|', 'index', r.qname, i.relname, pg_get_indexdef(x.indexrelid))
        FROM pg_index x JOIN rel r ON r.oid = x.indrelid JOIN pg_class i ON i.oid = x.indexrelid
        -- the index of a key constraint is the constraint's
        WHERE NOT EXISTS (SELECT 1 FROM pg_constraint co WHERE co.conindid = x.indexrelid AND co.contype IN ('p', 'u', 'x'))

        UNION ALL
        SELECT concat_ws('|', CASE relkind WHEN 'v' THEN 'view' ELSE 'matview' END, qname, pg_get_viewdef(oid))
        FROM rel WHERE relkind IN ('v', 'm')

        UNION ALL
        SELECT concat_ws('|', CASE prokind WHEN 'p' THEN 'procedure' ELSE 'function' END, qname, pg_get_functiondef(oid))
        FROM fn WHERE prokind <> 'a'

        UNION ALL
        SELECT concat_ws('|', 'aggregate', f.qname, ag.aggtransfn::regproc::text, format_type(ag.aggtranstype, NULL), ag.aggfinalfn::regproc::text, coalesce(ag.agginitval, ''))
        FROM fn f JOIN pg_aggregate ag ON ag.aggfnoid = f.oid

        UNION ALL
        SELECT concat_ws('|', 'trigger', r.qname, t.tgname, pg_get_triggerdef(t.oid))
        FROM pg_trigger t JOIN rel r ON r.oid = t.tgrelid
        WHERE NOT t.tgisinternal

        UNION ALL
        SELECT concat_ws('|', 'sequence', r.qname, format_type(s.seqtypid, NULL), s.seqstart, s.seqincrement, s.seqmin, s.seqmax, s.seqcache,
               CASE WHEN s.seqcycle THEN 'cycle' ELSE 'no cycle' END)
        FROM pg_sequence s JOIN rel r ON r.oid = s.seqrelid
        -- an identity column's sequence is part of the column
        WHERE NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_class'::regclass AND d.objid = s.seqrelid AND d.deptype = 'i')

        UNION ALL
        SELECT concat_ws('|', 'type', qname, 'enum', coalesce((SELECT string_agg(e.enumlabel, ',' ORDER BY e.enumsortorder) FROM pg_enum e WHERE e.enumtypid = typ.oid), ''))
        FROM typ WHERE typtype = 'e'

        UNION ALL
        SELECT concat_ws('|', 'type', qname, 'domain', format_type(typbasetype, typtypmod), CASE WHEN typnotnull THEN 'not null' ELSE 'null' END, coalesce(typdefault, ''),
               coalesce((SELECT string_agg(co.conname || ' ' || pg_get_constraintdef(co.oid), ',' ORDER BY co.conname) FROM pg_constraint co WHERE co.contypid = typ.oid), ''))
        FROM typ WHERE typtype = 'd'

        UNION ALL
        SELECT concat_ws('|', 'type', qname, 'composite',
               coalesce((SELECT string_agg(a.attname || ' ' || format_type(a.atttypid, a.atttypmod), ',' ORDER BY a.attnum)
                         FROM pg_attribute a WHERE a.attrelid = typ.typrelid AND a.attnum > 0 AND NOT a.attisdropped), ''))
        FROM typ WHERE typtype = 'c'

        UNION ALL
        SELECT concat_ws('|', 'type', t.qname, 'range', format_type(rg.rngsubtype, NULL))
        FROM typ t JOIN pg_range rg ON rg.rngtypid = t.oid

        UNION ALL
        SELECT concat_ws('|', 'partition', r.qname, pn.nspname || '.' || p.relname, CASE WHEN @boundaries THEN pg_get_expr(r.relpartbound, r.oid) END)
        FROM rel r
        JOIN pg_inherits i ON i.inhrelid = r.oid
        JOIN pg_class p ON p.oid = i.inhparent
        JOIN pg_namespace pn ON pn.oid = p.relnamespace
        WHERE r.relispartition

        UNION ALL
        SELECT concat_ws('|', 'privilege', o.kind, o.name, array_to_string(ARRAY(SELECT x::text FROM unnest(o.acl) x ORDER BY 1), ','))
        FROM (
            SELECT 'schema' AS kind, nspname AS name, nspacl AS acl FROM ns
            UNION ALL SELECT CASE relkind WHEN 'S' THEN 'sequence' WHEN 'v' THEN 'view' WHEN 'm' THEN 'matview' ELSE 'table' END, qname, relacl FROM rel
            UNION ALL SELECT 'column', r.qname || '.' || a.attname, a.attacl
                      FROM rel r JOIN pg_attribute a ON a.attrelid = r.oid AND a.attnum > 0 AND NOT a.attisdropped
            UNION ALL SELECT CASE prokind WHEN 'p' THEN 'procedure' ELSE 'function' END, qname, proacl FROM fn
            UNION ALL SELECT 'type', qname, typacl FROM typ
        ) o
        WHERE @privileges AND o.acl IS NOT NULL
        """;

    /// <summary>
    /// These are the first fields the query can emit. Entry gives a short key only to lines whose
    /// first field is one of them.
    /// </summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "schema", "table", "column", "constraint", "index", "view", "matview", "function", "procedure", "aggregate",
        "trigger", "sequence", "type", "partition", "privilege",
    };

    public async Task<string> CaptureAsync(IDatabaseSession session, string stateSchema, CancellationToken cancellationToken)
    {
        // A session from another provider, or one without settings, falls back to the default
        // settings.
        var settings = (session as PostgreSqlSession)?.Fingerprint ?? PostgreSqlFingerprintSettings.Default;
        // Boundaries are included unless the setting is Ignore, and privilege lines appear only
        // when the setting is Include; the query drops those rows entirely otherwise.
        var rows = await session.QueryAsync(Sql, new Dictionary<string, object?>
        {
            ["state"] = stateSchema,
            ["boundaries"] = settings.PartitionBoundaries != PartitionBoundaries.Ignore,
            ["privileges"] = settings.Privileges == FingerprintPart.Include,
        }, cancellationToken).ConfigureAwait(false);
        // CRLF in a stored body would make equal definitions differ once the dump is split on LF; pg_get_functiondef ends
        // with a newline that would leave an empty line.
        var lines = rows.Select(r => ((string)r["line"]!).Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd()).ToList();
        // Sorting happens after normalization, so the order depends only on the final text; an
        // ordinal comparison keeps culture out of it.
        lines.Sort(StringComparer.Ordinal);
        // A multi-line definition keeps its inner line breaks, so the dump can have more lines
        // than there were rows.
        return string.Join('\n', lines);
    }

    public IReadOnlyList<SchemaEntry> Parse(string dump) => SchemaEntry.Split(dump, Kinds, Entry);

    private static SchemaEntry Entry(List<string> lines)
    {
        // The full text, continuation lines included, is what two entries with the same key are
        // compared on.
        var all = string.Join('\n', lines);
        var parts = lines[0].Split('|');
        // Returns "" for fields a short line lacks, so a malformed line still gets a key.
        string Field(int i) => i < parts.Length ? parts[i] : string.Empty;
        // For example, "column|public.t|1|id|integer|not null|||" gets the key "column
        // public.t.id". The key uses the name, not the position, so a moved column still pairs
        // with itself. "constraint|public.t|t_pkey|..." gets "constraint public.t.t_pkey".
        // Function names include argument types, so overloads get distinct keys. A line with an
        // unknown first field uses its whole text as the key, so it only matches an identical
        // entry.
        var key = parts[0] switch
        {
            "column" => "column " + Field(1) + "." + Field(3),
            "constraint" or "index" or "trigger" => parts[0] + " " + Field(1) + "." + Field(2),
            "privilege" => "privilege " + Field(1) + " " + Field(2),
            _ when Kinds.Contains(parts[0]) => parts[0] + " " + Field(1),
            _ => all,
        };
        return new SchemaEntry(key, all);
    }
}

using System.Globalization;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Project;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Import;

/// <summary>Another tool's journal table read as rows of column name to value.</summary>
public static partial class ForeignJournal
{
    /// <summary>Every row of the table, found by name without regard to case (tools create it quoted or not).</summary>
    private static async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken)
    {
        var found = await session.QueryAsync(
            "SELECT TABLE_SCHEMA AS s, TABLE_NAME AS t FROM INFORMATION_SCHEMA.TABLES WHERE lower(TABLE_SCHEMA) = lower(@schema) AND lower(TABLE_NAME) = lower(@table)",
            new Dictionary<string, object?> { ["schema"] = schema, ["table"] = table }, cancellationToken).ConfigureAwait(false);
        if (found.Count == 0) throw new MigrationException($"The journal table {schema}.{table} does not exist in this database. Name another with --journal <schema.table>.");
        var rows = await session.QueryAsync($"SELECT * FROM {provider.QuoteIdentifier((string)found[0]["s"]!)}.{provider.QuoteIdentifier((string)found[0]["t"]!)}", null, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(r, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadFlywayAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => ReadAsync(session, provider, schema, table, cancellationToken);

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadDbUpAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => ReadAsync(session, provider, schema, table, cancellationToken);

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadGrateAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => ReadAsync(session, provider, schema, table, cancellationToken);

    public static Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ReadSqitchAsync(IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken) => ReadAsync(session, provider, schema, table, cancellationToken);

    /// <summary>The latest imported change among Flyway's successful versioned rows.</summary>
    public static string? FlywayTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, bool checkChecksums)
    {
        var target = -1;
        foreach (var row in rows.Where(r => r["version"] is not null && r["success"] is true && r["script"] is string))
        {
            var script = (string)row["script"]!;
            var index = project.Changes.ToList().FindIndex(c => c.Name == ImportedProject.ChangeName(script));
            if (index < 0) continue;
            // Flyway checksums a versioned script's own text, before placeholder replacement.
            if (checkChecksums && row["checksum"] is int recorded && recorded != FlywayChecksum(FlywaySource(project.Changes[index].DeployScript)))
                throw new MigrationException($"{script} differs from the script Flyway applied (checksum {recorded}). Restore it, or pass --skip-checksums to baseline anyway.");
            target = Math.Max(target, index);
        }
        return target < 0 ? null : project.Changes[target].Name;
    }

    /// <summary>Repeatables whose rendered text has the checksum of their latest successful Flyway run (Flyway checksums them after placeholder replacement).</summary>
    public static IReadOnlyList<string> FlywayRepeatables(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, Func<RepeatableScript, string> render)
    {
        var latest = rows.Where(r => r["version"] is null && r["success"] is true && r["script"] is string)
            .OrderBy(r => Convert.ToInt64(r["installed_rank"], CultureInfo.InvariantCulture))
            .GroupBy(r => ImportedProject.ChangeName((string)r["script"]!)).ToDictionary(g => g.Key, g => g.Last()["checksum"]);
        return project.Repeatables.Where(r => latest.GetValueOrDefault(ImportedProject.ChangeName(r.Name)) is int recorded && recorded == FlywayChecksum(render(r))).Select(r => r.Name).ToList();
    }

    /// <summary>CRC-32 of the script's lines without their line breaks or a BOM, as Java's signed int.</summary>
    private static int FlywayChecksum(string script) =>
        unchecked((int)Crc32.HashToUInt32(Encoding.UTF8.GetBytes(script.TrimStart('\uFEFF').Replace("\r", string.Empty, StringComparison.Ordinal).Replace("\n", string.Empty, StringComparison.Ordinal))));

    /// <summary>The Flyway text an imported script came from: {name} was ${name}, {{name}} was {name}.</summary>
    private static string FlywaySource(string script) =>
        ImportedReference().Replace(script, m => (m.Groups["literal"].Success ? "{" : "${") + m.Groups["name"].Value + "}");

    [GeneratedRegex(@"(?<literal>\{\{" + FlywayImporter.VariableName + @"\}\})|\{" + FlywayImporter.VariableName + @"\}")]
    private static partial Regex ImportedReference();

    /// <summary>The last plan change DbUp's journal names; embedded-resource names may carry a namespace before the imported name.</summary>
    public static string? DbUpTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows)
    {
        var names = rows.Select(r => ImportedProject.ChangeName((string)r["ScriptName"]!)).ToList();
        return project.Changes.LastOrDefault(c => names.Any(n => n == c.Name || n.EndsWith("." + c.Name, StringComparison.Ordinal)))?.Name;
    }

    /// <summary>Sqitch deploys in plan order, so the nth row of a change name is that change's nth instance in the plan (reworks).</summary>
    public static string? SqitchTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, bool checkHashes)
    {
        string? target = null;
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows.OrderBy(r => r["committed_at"]))
        {
            var name = (string)row["change"]!;
            if (project.Find(SqitchImporter.ChangeName(name, seen[name] = seen.GetValueOrDefault(name) + 1)) is not { } change) continue;
            // Sqitch's script_hash is the SHA-1 of the deploy file.
            if (checkHashes && !string.Equals(row["script_hash"] as string, Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(change.DeployScript))), StringComparison.OrdinalIgnoreCase))
                throw Mismatch("Sqitch", $"change '{name}'", change.Name);
            target = change.Name;
        }
        return target;
    }

    /// <summary>The last change whose script grate (or RoundhousE) has run, each such script's newest hash compared unless render is null.</summary>
    public static string? GrateTarget(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, Func<MigrationChange, string>? render)
    {
        string? target = null;
        var hashes = GrateHashes(rows);
        foreach (var change in project.Changes)
            foreach (var (script, hash) in hashes)
            {
                // Change names are folder_path or, with --ignore-directory-names, the file name alone; the journal holds the path inside the folder.
                var name = ImportedProject.ChangeName(script.Replace('/', '_'));
                if (change.Name != name && !change.Name.EndsWith("_" + name, StringComparison.Ordinal)) continue;
                if (render is not null && GrateHash(render(change)) != hash) throw Mismatch("grate", script, change.Name);
                target = change.Name;
            }
        return target;
    }

    public static IReadOnlyList<string> GrateRepeatables(MigrationProject project, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, Func<RepeatableScript, string> render)
    {
        var hashes = GrateHashes(rows);
        return project.Repeatables.Where(r => hashes.Any(h => (r.Name == h.Key || r.Name.EndsWith("/" + h.Key, StringComparison.Ordinal)) && h.Value == GrateHash(render(r)))).Select(r => r.Name).ToList();
    }

    /// <summary>Each script's newest text_hash.</summary>
    private static Dictionary<string, string?> GrateHashes(IReadOnlyList<IReadOnlyDictionary<string, object?>> rows) =>
        rows.OrderBy(r => Convert.ToInt64(r["id"], CultureInfo.InvariantCulture)).GroupBy(r => (string)r["script_name"]!)
            .ToDictionary(g => g.Key, g => g.Last()["text_hash"] as string, StringComparer.Ordinal);

    /// <summary>grate's (and RoundhousE's) hash: MD5 of the UTF-8 text with quotes doubled and line ends as LF, in base64.</summary>
    private static string GrateHash(string text) =>
        Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(text.Replace("'", "''").Replace("\r\n", "\n").Replace('\r', '\n'))));

    private static MigrationException Mismatch(string tool, string script, string change) =>
        new($"{script}: the hash {tool} recorded differs from changes/{change}/deploy.sql. Restore the script, or pass --skip-checksums to baseline without comparing.");
}

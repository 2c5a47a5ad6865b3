using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Preprocessing;

namespace Badger.SqlMigrate.Core.Import;

public sealed record FlywayImportOptions
{
    public required string Path { get; init; }

    public string? ConfigFile { get; init; }

    public IReadOnlyList<string> Locations { get; init; } = [];

    /// <summary>Turns a JDBC URL into environment settings (host, port, database, ...).</summary>
    public required Func<string, IReadOnlyDictionary<string, string>> MapConnection { get; init; }
}

public static class FlywayImporter
{
    public static ImportedProject Import(FlywayImportOptions options) => throw new NotImplementedException();
}

public static class JdbcSqlServer
{
    public static IReadOnlyDictionary<string, string> Map(string url) => throw new NotImplementedException();
}

public static class JdbcPostgreSql
{
    public static IReadOnlyDictionary<string, string> Map(string url) => throw new NotImplementedException();
}

public sealed record DbUpImportOptions
{
    public required string Path { get; init; }

    public bool FileNamesOnly { get; init; }

    public IReadOnlyList<string> RunAlways { get; init; } = [];

    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>();

    public bool VariablesDisabled { get; init; }
}

public static class DbUpImporter
{
    public static ImportedProject Import(DbUpImportOptions options) => throw new NotImplementedException();
}

public sealed record GrateImportOptions
{
    public required string Path { get; init; }

    public IReadOnlyDictionary<string, string> Folders { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> Tokens { get; init; } = new Dictionary<string, string>();

    public IReadOnlyList<string> Environments { get; init; } = [];

    public bool IgnoreDirectoryNames { get; init; }

    public bool TokenReplacementDisabled { get; init; }
}

public static partial class GrateImporter
{
    // grate's folders in the order it runs them; the one-time and early folders become changes, so they run before the repeatables.
    private static readonly (string Key, bool Change)[] Folders =
    [
        ("beforeMigration", false), ("alterDatabase", true), ("runAfterCreateDatabase", true), ("runBeforeUp", true), ("up", true),
        ("runFirstAfterUp", true), ("functions", false), ("views", false), ("sprocs", false), ("triggers", false), ("indexes", false),
        ("runAfterOtherAnyTimeScripts", false), ("permissions", false), ("afterMigration", false),
    ];

    public static ImportedProject Import(GrateImportOptions options)
    {
        if (!Directory.Exists(options.Path)) throw new MigrationException($"{options.Path} is not a folder.");
        if (options.Folders.Keys.FirstOrDefault(k => !Folders.Any(f => f.Key.Equals(k, StringComparison.OrdinalIgnoreCase))) is { } unknown)
            throw new MigrationException($"--folder {unknown}: not a grate folder. Known: {string.Join(", ", Folders.Select(f => f.Key))}.");
        var imported = new ImportedProject { Tool = "grate", CanBaselineFromJournal = true };
        for (var i = 0; i < Folders.Length; i++)
        {
            var (key, isChange) = Folders[i];
            var folder = options.Folders.GetValueOrDefault(key) ?? key;
            var root = System.IO.Path.Combine(options.Path, folder);
            if (!Directory.Exists(root)) continue;
            // grate's order: the path without extension (the file name alone with --ignoredirectorynames), ignoring case.
            var files = Directory.EnumerateFiles(root, "*.sql", SearchOption.AllDirectories)
                .Select(f => System.IO.Path.GetRelativePath(root, f).Replace('\\', '/'))
                .OrderBy(f => options.IgnoreDirectoryNames ? System.IO.Path.GetFileNameWithoutExtension(f) : f[..^4], StringComparer.InvariantCultureIgnoreCase);
            var anyRepeatable = false;
            foreach (var file in files)
            {
                var source = $"{folder}/{file}";
                var script = Tokens(File.ReadAllText(System.IO.Path.Combine(root, file)), options, imported);
                var environments = Environments(System.IO.Path.GetFileNameWithoutExtension(file), options.Environments);
                foreach (var environment in environments)
                {
                    imported.Repeatables.Add(new ImportedRepeatable($"@env:{environment}/{i:00}_{source}", source, script));
                    if (!imported.Environments.Any(e => e.Name == environment))
                        imported.Environments.Add(new ImportedEnvironment(environment, new Dictionary<string, string> { ["host"] = "localhost" }));
                }
                if (environments.Count > 0) continue;
                if (!isChange)
                {
                    imported.Repeatables.Add(new ImportedRepeatable($"{i:00}_{source}", source, script));
                    anyRepeatable = true;
                    continue;
                }
                var name = ImportedProject.ChangeName(options.IgnoreDirectoryNames ? file : source.Replace('/', '_'));
                // grate runs alterDatabase outside its transaction.
                imported.Changes.Add(new ImportedChange(name, source, ChangeFlags.Irreversible | (key == "alterDatabase" ? ChangeFlags.NoTransaction : 0), null, script, null, null));
            }
            if (anyRepeatable && key is "beforeMigration" or "permissions" or "afterMigration")
                imported.Warnings.Add($"grate runs {folder}/ every time; bsm runs its scripts again only when their text changes.");
        }
        foreach (var (name, value) in options.Tokens) imported.Variables[name] = value;
        imported.UndefinedVariables.RemoveAll(imported.Variables.ContainsKey);
        return imported;
    }

    /// <summary>grate's {{Token}} becomes bsm's {Token}; text bsm would read as a variable is escaped.</summary>
    private static string Tokens(string script, GrateImportOptions options, ImportedProject imported)
    {
        if (options.TokenReplacementDisabled) return ScriptPreprocessor.EscapeLiteral(script, sqlCmdSyntax: true);
        return TokenRegex().Replace(script, m =>
        {
            if (!m.Groups["token"].Success) return "{" + m.Value + "}";
            if (!imported.UndefinedVariables.Contains(m.Groups["token"].Value)) imported.UndefinedVariables.Add(m.Groups["token"].Value);
            return "{" + m.Groups["token"].Value + "}";
        });
    }

    /// <summary>The environments a name like grant.DEV.sql is for: parts after the first in upper case, or any part --environment names.</summary>
    private static List<string> Environments(string name, IReadOnlyList<string> given) =>
        name.Split('.').Where((part, i) => given.Count > 0
                ? given.Contains(part, StringComparer.OrdinalIgnoreCase)
                : i > 0 && part != "ENV" && part.Any(char.IsLetter) && part == part.ToUpperInvariant())
            .Select(part => given.FirstOrDefault(g => g.Equals(part, StringComparison.OrdinalIgnoreCase)) ?? part).ToList();

    [GeneratedRegex(@"\{\{(?<token>[A-Za-z_][A-Za-z0-9_]*)\}\}|\{[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)*\}")]
    private static partial Regex TokenRegex();
}

public sealed record SqitchImportOptions
{
    public required string Path { get; init; }

    public string? Engine { get; init; }
}

public static partial class SqitchImporter
{
    public static ImportedProject Import(SqitchImportOptions options)
    {
        var conf = ReadConf(System.IO.Path.Combine(options.Path, "sqitch.conf"));
        var engine = options.Engine ?? conf.GetValueOrDefault("core.engine");
        var top = System.IO.Path.Combine(options.Path, conf.GetValueOrDefault($"engine.{engine}.top_dir") ?? conf.GetValueOrDefault("core.top_dir") ?? ".");
        var planPath = System.IO.Path.Combine(top, "sqitch.plan");
        if (!File.Exists(planPath)) throw new MigrationException($"{planPath} not found: not a Sqitch project.");
        var imported = new ImportedProject { Tool = "Sqitch", SourceEngine = engine, CanBaselineFromJournal = true };

        var target = conf.GetValueOrDefault($"engine.{engine}.target");
        var uri = target is null || target.StartsWith("db:", StringComparison.Ordinal) ? target : conf.GetValueOrDefault($"target.{target}.uri");
        if (uri is not null && Uri.TryCreate(uri[3..], UriKind.Absolute, out var parsed))
        {
            var settings = new Dictionary<string, string>();
            if (parsed.Host.Length > 0) settings["host"] = parsed.Host;
            if (parsed.Port > 0) settings["port"] = parsed.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/')) is { Length: > 0 } database) settings["database"] = database;
            if (parsed.UserInfo.Length > 0) settings["user"] = Uri.UnescapeDataString(parsed.UserInfo.Split(':')[0]);
            if (settings.Count > 0) imported.Environments.Add(new ImportedEnvironment(target == uri ? engine ?? "sqitch" : target!, settings));
        }

        var lines = File.ReadAllLines(planPath).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#').ToList();
        var project = lines.Select(l => ProjectRegex().Match(l)).FirstOrDefault(m => m.Success)?.Groups[1].Value;
        var current = new Dictionary<string, string>(StringComparer.Ordinal);   // Sqitch name -> bsm name of its latest instance
        var atTag = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = LineRegex().Match(lines[i]);
            if (lines[i][0] == '%' || !line.Success) continue;
            var name = line.Groups["name"].Value;
            if (name[0] == '@')
            {
                atTag[name[1..]] = new Dictionary<string, string>(current);
                if (imported.Changes.Count > 0)
                    imported.Changes[^1] = imported.Changes[^1] with { Tags = [.. imported.Changes[^1].Tags, ImportedProject.ChangeName(name[1..] + ".sql")] };
                continue;
            }

            var requires = new List<string>();
            foreach (var dependency in line.Groups["deps"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var local = project is not null && dependency.StartsWith(project + ":", StringComparison.Ordinal) ? dependency[(project.Length + 1)..] : dependency;
                var at = local.IndexOf('@');
                var resolved = at < 0 ? current.GetValueOrDefault(local) : atTag.GetValueOrDefault(local[(at + 1)..])?.GetValueOrDefault(local[..at]);
                if (resolved is null) imported.Warnings.Add($"{name}: dependency '{dependency}' is not a change of this plan (conflicts and other projects are not imported).");
                else requires.Add(resolved);
            }

            // A reworked change's earlier instances keep their scripts as name@tag, the first such tag after them that has a deploy script.
            var next = lines.FindIndex(i + 1, l => LineRegex().Match(l) is { Success: true } m && m.Groups["name"].Value == name);
            var tags = next < 0 ? [] : lines.Skip(i + 1).Take(next - i - 1).Where(l => l[0] == '@').Select(l => l.Split(' ')[0]).ToList();
            var file = next < 0 ? name : name + (tags.FirstOrDefault(t => File.Exists(System.IO.Path.Combine(top, "deploy", name + t + ".sql"))) ?? tags.FirstOrDefault());
            string? Read(string kind) => System.IO.Path.Combine(top, kind, file + ".sql") is var path && File.Exists(path) ? File.ReadAllText(path) : null;
            var deploy = Read("deploy") ?? throw new MigrationException($"{System.IO.Path.Combine(top, "deploy", file + ".sql")} is missing for change '{name}'.");
            // bsm runs verify scripts in a transaction it rolls back, so Sqitch's BEGIN/ROLLBACK around them goes.
            var (revert, verify) = (Read("revert"), Read("verify") is { } v ? VerifyTransactionRegex().Replace(v, string.Empty) : null);

            var bsmName = ChangeName(name, seen[name] = seen.GetValueOrDefault(name) + 1);
            var flags = (revert is null ? ChangeFlags.Irreversible : 0)
                // Sqitch scripts that open their own transaction (its templates do) run outside bsm's.
                | (new[] { deploy, revert }.Any(s => s is not null && TransactionRegex().IsMatch(s)) ? ChangeFlags.NoTransaction : 0);
            var note = line.Groups["note"].Value.Trim();
            if (seen[name] > 1) note = $"rework of {name}" + (note.Length > 0 ? ": " + note : "");
            imported.Changes.Add(new ImportedChange(bsmName, $"deploy/{file}.sql", flags, note.Length > 0 ? note : null, deploy, revert, verify) { Requires = requires });
            current[name] = bsmName;
        }
        return imported;
    }

    public static bool IsPostgres(string? engine) => string.Equals(engine, "pg", StringComparison.OrdinalIgnoreCase);

    /// <summary>The bsm name of a Sqitch change's nth instance in the plan (a rework adds _n); the journal matcher uses it too.</summary>
    internal static string ChangeName(string name, int instance) =>
        ImportedProject.ChangeName(name.Replace('/', '_') + ".sql") + (instance > 1 ? $"_{instance}" : string.Empty);

    /// <summary>sqitch.conf (git config syntax) as section[.subsection].key -> value.</summary>
    private static Dictionary<string, string> ReadConf(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var section = string.Empty;
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var text = line.Trim();
            if (text.StartsWith('[')) section = text.Trim('[', ']').Replace("\"", string.Empty).Replace(' ', '.');
            else if (text.IndexOf('=') is var eq and > 0 && text[0] is not ('#' or ';'))
                values[$"{section}.{text[..eq].Trim()}"] = text[(eq + 1)..].Trim().Trim('"');
        }
        return values;
    }

    [GeneratedRegex(@"^%project\s*=\s*(\S+)")]
    private static partial Regex ProjectRegex();

    [GeneratedRegex(@"^[+-]?(?<name>[^\s\[]+)\s*(?:\[(?<deps>[^\]]*)\])?[^#]*(?:#(?<note>.*))?$")]
    private static partial Regex LineRegex();

    [GeneratedRegex(@"^\s*(?:BEGIN\s*;|START\s+TRANSACTION\b)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex TransactionRegex();

    [GeneratedRegex(@"^[ \t]*(?:BEGIN|ROLLBACK)[ \t]*;[ \t]*\n?", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex VerifyTransactionRegex();
}

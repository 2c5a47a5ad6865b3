using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Preprocessing;
using Tomlyn;
using Tomlyn.Model;

namespace Badger.SqlMigrate.Core.Import;

public sealed record FlywayImportOptions
{
    public required string Path { get; init; }

    public string? ConfigFile { get; init; }

    public IReadOnlyList<string> Locations { get; init; } = [];

    /// <summary>Turns a JDBC URL into environment settings (host, port, database, ...).</summary>
    public required Func<string, IReadOnlyDictionary<string, string>> MapConnection { get; init; }
}

public static partial class FlywayImporter
{
    public static ImportedProject Import(FlywayImportOptions options)
    {
        var root = Path.GetFullPath(options.Path);
        var configFile = options.ConfigFile is null
            ? new[] { "flyway.conf", "flyway.toml", "conf/flyway.conf", "conf/flyway.toml" }.Select(f => Path.Combine(root, f)).FirstOrDefault(File.Exists)
            : File.Exists(options.ConfigFile) ? options.ConfigFile : throw new MigrationException($"{options.ConfigFile} does not exist.");
        var config = configFile is null ? new Dictionary<string, string>() : ReadConfig(configFile);
        var imported = new ImportedProject { Tool = "Flyway", CanBaselineFromJournal = true, DefaultEnvironment = config.GetValueOrDefault("flyway.environment") };
        foreach (var (key, value) in config)
        {
            if (key.StartsWith("flyway.placeholders.", StringComparison.OrdinalIgnoreCase)) imported.Variables[key[20..]] = value;
            if (Regex.Match(key, @"^environments\.([^.]+)\.url$", RegexOptions.IgnoreCase) is not { Success: true } environment) continue;
            var settings = new Dictionary<string, string>(options.MapConnection(value));
            if (config.TryGetValue($"environments.{environment.Groups[1].Value}.user", out var user)) settings.TryAdd("user", user);
            imported.Environments.Add(new ImportedEnvironment(environment.Groups[1].Value, settings));
        }

        var scripts = new List<(string Prefix, string Version, string File, string Path, string Text)>();
        var locations = options.Locations.Count > 0 ? options.Locations : config.GetValueOrDefault("flyway.locations")?.Split(',') ?? ["."];
        foreach (var location in locations)
        {
            var folder = Path.Combine(root, Regex.Replace(location.Trim(), "^filesystem:", string.Empty));
            foreach (var path in Scripts(folder).Order(StringComparer.Ordinal))
            {
                var match = ScriptName().Match(Path.GetFileName(path));
                if (!match.Success) imported.Warnings.Add($"{path}: not a Flyway V, U or R script name; skipped.");
                else scripts.Add((match.Groups["prefix"].Value, match.Groups["version"].Value.Replace('_', '.'), Path.Combine(folder, path), path, Convert(imported, File.ReadAllText(Path.Combine(folder, path)), Placeholder())));
            }
        }
        foreach (var script in scripts.Where(s => s.Prefix == "R")) imported.Repeatables.Add(new ImportedRepeatable(script.Path, script.Path, script.Text));
        foreach (var script in scripts.Where(s => s.Prefix == "V").OrderBy(s => s.Version, Comparer<string>.Create(CompareVersions)))
        {
            var undo = scripts.FirstOrDefault(s => s.Prefix == "U" && CompareVersions(s.Version, script.Version) == 0).Text;
            var scriptConfig = File.Exists(script.File + ".conf") ? Pairs(File.ReadAllText(script.File + ".conf"), '\n') : [];
            var flags = (undo is null ? ChangeFlags.Irreversible : ChangeFlags.None)
                | (scriptConfig.GetValueOrDefault("executeInTransaction") == "false" ? ChangeFlags.NoTransaction : ChangeFlags.None);
            imported.Changes.Add(new ImportedChange(ImportedProject.ChangeName(script.Path), script.Path, flags, null, script.Text, undo, null));
        }
        return imported;
    }

    /// <summary>Flyway's version order: numeric parts compared one by one, so 1.10 comes after 1.9 and 1 equals 1.0.</summary>
    private static int CompareVersions(string left, string right)
    {
        var (a, b) = (left.Split('.'), right.Split('.'));
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var order = BigInteger.Parse(i < a.Length ? a[i] : "0").CompareTo(BigInteger.Parse(i < b.Length ? b[i] : "0"));
            if (order != 0) return order;
        }
        return 0;
    }

    /// <summary>flyway.conf's or flyway.toml's settings as flat keys; flyway.conf's url and user become environment "default", as flyway.toml names them.</summary>
    private static Dictionary<string, string> ReadConfig(string file)
    {
        var text = File.ReadAllText(file);
        if (!file.EndsWith(".toml", StringComparison.OrdinalIgnoreCase))
        {
            var conf = Pairs(text, '\n');
            foreach (var key in new[] { "url", "user" })
                if (conf.Remove("flyway." + key, out var value)) conf["environments.default." + key] = value;
            return conf;
        }
        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Flatten(TomlTable table, string prefix)
        {
            foreach (var (key, value) in table)
                if (value is TomlTable inner) Flatten(inner, prefix + key + ".");
                else flat[prefix + key] = value is TomlArray array ? string.Join(',', array) : System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        try { Flatten(TomlSerializer.Deserialize<TomlTable>(text)!, string.Empty); }
        catch (TomlException ex) { throw new MigrationException($"{file}: {ex.Message}"); }
        return flat;
    }

    /// <summary>key=value items (properties lines, URL parameters); # lines are comments, the last of a key wins.</summary>
    internal static Dictionary<string, string> Pairs(string text, char separator)
    {
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in text.Split(separator).Select(i => i.Trim()).Where(i => !i.StartsWith('#')))
            if (item.IndexOf('=', StringComparison.Ordinal) is var index and > 0) pairs[item[..index].Trim()] = item[(index + 1)..].Trim();
        return pairs;
    }

    /// <summary>The .sql files below a folder, as paths relative to it.</summary>
    internal static IEnumerable<string> Scripts(string folder) => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "*.sql", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
        : throw new MigrationException($"{Path.GetFullPath(folder)} does not exist.");

    /// <summary>
    /// Escapes the script's own {name} text, then turns the tool's references (matched in the escaped text) into {name},
    /// listing names without a value as undefined.
    /// </summary>
    internal static string Convert(ImportedProject imported, string script, Regex? reference)
    {
        var escaped = ScriptPreprocessor.EscapeLiteral(script, sqlCmdSyntax: true);
        return reference is null ? escaped : reference.Replace(escaped, m =>
        {
            var name = m.Groups["name"].Value;
            if (!imported.Variables.ContainsKey(name) && !imported.UndefinedVariables.Contains(name, StringComparer.OrdinalIgnoreCase)) imported.UndefinedVariables.Add(name);
            return "{" + name + "}";
        });
    }

    /// <summary>A name the engine reads as a variable.</summary>
    internal const string VariableName = @"(?<name>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)*)";

    [GeneratedRegex(@"^(?<prefix>[VU])(?<version>\d+(?:[._]\d+)*)__.*\.sql$|^(?<prefix>R)__.*\.sql$")]
    private static partial Regex ScriptName();

    // ${name} after EscapeLiteral doubled its braces.
    [GeneratedRegex(@"\$\{\{" + VariableName + @"\}\}")]
    private static partial Regex Placeholder();
}

public static class JdbcSqlServer
{
    public static IReadOnlyDictionary<string, string> Map(string url)
    {
        var match = Regex.Match(url, @"^jdbc:sqlserver://([^;:]*)(?::(\d+))?(.*)$", RegexOptions.IgnoreCase);
        if (!match.Success) throw new MigrationException("flyway.url is not a jdbc:sqlserver:// URL: pass --provider postgresql for a PostgreSQL project.");
        var properties = FlywayImporter.Pairs(match.Groups[3].Value, ';');
        return JdbcPostgreSql.Settings(match.Groups[1].Value, match.Groups[2].Value,
            properties.GetValueOrDefault("databaseName") ?? properties.GetValueOrDefault("database"), properties.GetValueOrDefault("user") ?? properties.GetValueOrDefault("userName"));
    }
}

public static class JdbcPostgreSql
{
    public static IReadOnlyDictionary<string, string> Map(string url)
    {
        var match = Regex.Match(url, @"^jdbc:postgresql://([^/:?]*)(?::(\d+))?(?:/([^?]*))?(?:\?(.*))?$", RegexOptions.IgnoreCase);
        if (!match.Success) throw new MigrationException("flyway.url is not a jdbc:postgresql:// URL: pass --provider sqlserver for a SQL Server project.");
        return Settings(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, FlywayImporter.Pairs(match.Groups[4].Value, '&').GetValueOrDefault("user"));
    }

    /// <summary>Environment settings in bsm.yaml's order, leaving out what the URL does not give.</summary>
    internal static IReadOnlyDictionary<string, string> Settings(string host, string port, string? database, string? user) =>
        new[] { ("host", host), ("port", port), ("database", database), ("user", user) }
            .Where(s => !string.IsNullOrEmpty(s.Item2)).ToDictionary(s => s.Item1, s => s.Item2!);
}

public sealed record DbUpImportOptions
{
    public required string Path { get; init; }

    public bool FileNamesOnly { get; init; }

    public IReadOnlyList<string> RunAlways { get; init; } = [];

    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>();

    public bool VariablesDisabled { get; init; }
}

public static partial class DbUpImporter
{
    public static ImportedProject Import(DbUpImportOptions options)
    {
        var root = Path.GetFullPath(options.Path);
        var imported = new ImportedProject { Tool = "DbUp", CanBaselineFromJournal = true };
        foreach (var (name, value) in options.Variables) imported.Variables[name] = value;
        var runAlways = options.RunAlways.Select(g => new Regex("^" + Regex.Escape(g).Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$")).ToList();
        // DbUp runs scripts in ordinal order of their names: embedded resources are named folder.folder.file.sql.
        var scripts = FlywayImporter.Scripts(root).Select(p => (Path: p, Name: options.FileNamesOnly ? Path.GetFileName(p) : p.Replace('/', '.'))).OrderBy(s => s.Name, StringComparer.Ordinal);
        foreach (var (path, name) in scripts)
        {
            var text = FlywayImporter.Convert(imported, File.ReadAllText(Path.Combine(root, path)), options.VariablesDisabled ? null : Variable());
            if (runAlways.Any(g => g.IsMatch(path) || g.IsMatch(Path.GetFileName(path)))) imported.Repeatables.Add(new ImportedRepeatable(path, path, text));
            else imported.Changes.Add(new ImportedChange(ImportedProject.ChangeName(name), path, ChangeFlags.Irreversible, null, text, null, null));
        }
        return imported;
    }

    [GeneratedRegex(@"\$" + FlywayImporter.VariableName + @"\$")]
    private static partial Regex Variable();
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

public static class GrateImporter
{
    public static ImportedProject Import(GrateImportOptions options) => throw new NotImplementedException();
}

public sealed record SqitchImportOptions
{
    public required string Path { get; init; }

    public string? Engine { get; init; }
}

public static class SqitchImporter
{
    public static ImportedProject Import(SqitchImportOptions options) => throw new NotImplementedException();

    public static bool IsPostgres(string? engine) => throw new NotImplementedException();
}

/*
 * Turns another tool's migration project into an ImportedProject in memory, with one importer per
 * tool, each reading that tool's configuration and script folders. Every importer makes ordered
 * changes (deploy text, optional revert and verify, flags, dependencies, tags) and repeatable
 * scripts, and records variables, environments and warnings. The helpers on FlywayImporter (Pairs,
 * Scripts, Convert) are shared: Convert lists any referenced name that has no entry in
 * imported.Variables as undefined. So values must be loaded before scripts are converted, or, as
 * the grate importer does, undefined names are pruned afterwards. Problems the user must fix are
 * thrown as MigrationException.
 */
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
    /// <summary>
    /// Reads the configuration first, so placeholders become variables before any script is
    /// converted, then collects the scripts of every location, and only then builds repeatables and
    /// versioned changes.
    /// </summary>
    public static ImportedProject Import(FlywayImportOptions options)
    {
        var root = Path.GetFullPath(options.Path);
        // With no explicit file, the first of these four candidates that exists under the root is
        // used, and having none is allowed; an explicit file that is missing throws instead.
        var configFile = options.ConfigFile is null
            ? new[] { "flyway.conf", "flyway.toml", "conf/flyway.conf", "conf/flyway.toml" }.Select(f => Path.Combine(root, f)).FirstOrDefault(File.Exists)
            : File.Exists(options.ConfigFile) ? options.ConfigFile : throw new MigrationException($"{options.ConfigFile} does not exist.");
        var config = configFile is null ? new Dictionary<string, string>() : ReadConfig(configFile);
        // DefaultEnvironment stays null when flyway.environment is absent; ImportYaml then falls
        // back to the first environment's name.
        var imported = new ImportedProject { Tool = "Flyway", CanBaselineFromJournal = true, DefaultEnvironment = config.GetValueOrDefault("flyway.environment") };
        foreach (var (key, value) in config)
        {
            // "flyway.placeholders." is 20 characters, so flyway.placeholders.schema=app becomes
            // the variable schema with value app.
            if (key.StartsWith("flyway.placeholders.", StringComparison.OrdinalIgnoreCase)) imported.Variables[key[20..]] = value;
            // Only keys of the form environments.<name>.url create an environment; every other
            // key, including the placeholders just read, moves on to the next key here.
            if (Regex.Match(key, @"^environments\.([^.]+)\.url$", RegexOptions.IgnoreCase) is not { Success: true } environment) continue;
            var settings = new Dictionary<string, string>(options.MapConnection(value));
            // TryAdd keeps a user found inside the URL and uses the separate user key only when
            // the URL gave none.
            if (config.TryGetValue($"environments.{environment.Groups[1].Value}.user", out var user)) settings.TryAdd("user", user);
            imported.Environments.Add(new ImportedEnvironment(environment.Groups[1].Value, settings));
        }

        var scripts = new List<(string Prefix, string Version, string File, string Path, string Text)>();
        // Explicit locations win over flyway.locations, which is comma-separated (a TOML array was
        // joined with commas to match); with neither, the project root itself is scanned.
        var locations = options.Locations.Count > 0 ? options.Locations : config.GetValueOrDefault("flyway.locations")?.Split(',') ?? ["."];
        foreach (var location in locations)
        {
            // Only a leading "filesystem:" is stripped, so "filesystem:sql/migrations" is read
            // from root/sql/migrations.
            var folder = Path.Combine(root, Regex.Replace(location.Trim(), "^filesystem:", string.Empty));
            // Ordinal sorting makes the discovery order the same on every platform; it also sets
            // the order of repeatables and of versioned scripts whose versions compare equal.
            foreach (var path in Scripts(folder).Order(StringComparer.Ordinal))
            {
                // The name is matched without its folders: V1_2__init.sql gives prefix V and
                // version "1_2", stored as "1.2", while R__views.sql gives prefix R and an empty
                // version.
                var match = ScriptName().Match(Path.GetFileName(path));
                if (!match.Success) imported.Warnings.Add($"{path}: not a Flyway V, U or R script name; skipped.");
                else scripts.Add((match.Groups["prefix"].Value, match.Groups["version"].Value.Replace('_', '.'), Path.Combine(folder, path), path, Convert(imported, File.ReadAllText(Path.Combine(folder, path)), Placeholder())));
            }
        }
        // Repeatable scripts keep their path relative to the location, so subfolders are kept in
        // repeatable/.
        foreach (var script in scripts.Where(s => s.Prefix == "R")) imported.Repeatables.Add(new ImportedRepeatable(script.Path, script.Path, script.Text));
        // OrderBy is stable, so scripts whose versions compare equal, such as 1 and 1.0, keep
        // their discovery order.
        foreach (var script in scripts.Where(s => s.Prefix == "V").OrderBy(s => s.Version, Comparer<string>.Create(CompareVersions)))
        {
            // With no matching undo script, FirstOrDefault returns the default tuple, whose Text
            // is null; that null is what marks the change irreversible below.
            var undo = scripts.FirstOrDefault(s => s.Prefix == "U" && CompareVersions(s.Version, script.Version) == 0).Text;
            // A per-script file such as V1__init.sql.conf is read as key=value lines; only
            // executeInTransaction=false is acted on.
            var scriptConfig = File.Exists(script.File + ".conf") ? Pairs(File.ReadAllText(script.File + ".conf"), '\n') : [];
            var flags = (undo is null ? ChangeFlags.Irreversible : ChangeFlags.None)
                | (scriptConfig.GetValueOrDefault("executeInTransaction") == "false" ? ChangeFlags.NoTransaction : ChangeFlags.None);
            // ChangeName drops folders and extension, so sub/V1_2__init.sql becomes the change
            // V1_2__init, and the source keeps the full relative path.
            imported.Changes.Add(new ImportedChange(ImportedProject.ChangeName(script.Path), script.Path, flags, null, script.Text, undo, null));
        }
        return imported;
    }

    /// <summary>Flyway's version order: numeric parts compared one by one, so 1.10 comes after 1.9 and 1 equals 1.0.</summary>
    private static int CompareVersions(string left, string right)
    {
        // Missing parts count as zero and BigInteger parses parts of any length, so "1.10" against
        // "1.9" compares 10 with 9 and is later, and "1" against "1.0" compares 0 with 0 and is
        // equal.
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
        // The properties form is one key=value pair per line; flyway.url and flyway.user are
        // renamed so Import finds them as the environment "default", like a TOML environment.
        if (!file.EndsWith(".toml", StringComparison.OrdinalIgnoreCase))
        {
            var conf = Pairs(text, '\n');
            foreach (var key in new[] { "url", "user" })
                if (conf.Remove("flyway." + key, out var value)) conf["environments.default." + key] = value;
            return conf;
        }
        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Nested tables become dotted keys, so [environments.dev] url=... is stored as
        // environments.dev.url; arrays are joined with commas and other values are formatted
        // invariantly.
        void Flatten(TomlTable table, string prefix)
        {
            foreach (var (key, value) in table)
                if (value is TomlTable inner) Flatten(inner, prefix + key + ".");
                else flat[prefix + key] = value is TomlArray array ? string.Join(',', array) : System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        // A parse error is rethrown with the file's path so the message shows which configuration
        // failed.
        try { Flatten(TomlSerializer.Deserialize<TomlTable>(text)!, string.Empty); }
        catch (TomlException ex) { throw new MigrationException($"{file}: {ex.Message}"); }
        return flat;
    }

    /// <summary>key=value items (properties lines, URL parameters); # lines are comments, the last of a key wins.</summary>
    internal static Dictionary<string, string> Pairs(string text, char separator)
    {
        // Keys compare ignoring case and the indexer overwrites, so "a=1;A=2" leaves a=2; items
        // without '=' or with an empty key are ignored, and only the first '=' splits, so values
        // may contain '='.
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Trimming first also removes a trailing carriage return from Windows line endings before
        // the comment check.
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
        // Escaping comes first so text already written as {name} in the script is not read as a
        // variable; the tool's references are then matched in their escaped form, which is why the
        // Placeholder pattern expects doubled braces.
        var escaped = ScriptPreprocessor.EscapeLiteral(script, sqlCmdSyntax: true);
        return reference is null ? escaped : reference.Replace(escaped, m =>
        {
            var name = m.Groups["name"].Value;
            // A name is listed once, ignoring case, and only when no value is known for it at this
            // point.
            if (!imported.Variables.ContainsKey(name) && !imported.UndefinedVariables.Contains(name, StringComparer.OrdinalIgnoreCase)) imported.UndefinedVariables.Add(name);
            return "{" + name + "}";
        });
    }

    /// <summary>A name the engine reads as a variable.</summary>
    internal const string VariableName = @"(?<name>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)*)";

    /// <summary>
    /// Versioned and undo names need digits separated by '.' or '_' and a double underscore;
    /// repeatable names have no version.
    /// </summary>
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
        // The empty item before the first ';' has no '=' and is skipped by Pairs.
        var properties = FlywayImporter.Pairs(match.Groups[3].Value, ';');
        // databaseName is preferred over database and user over userName; missing values are
        // dropped by Settings.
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
    /// <summary>
    /// Variables are copied before any script is converted so Convert does not list them as
    /// undefined.
    /// </summary>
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
            // With variables disabled no reference pattern is passed, so the script's text is only
            // escaped.
            var text = FlywayImporter.Convert(imported, File.ReadAllText(Path.Combine(root, path)), options.VariablesDisabled ? null : Variable());
            // A glob may match either the relative path or the bare file name; matching scripts
            // become repeatables instead of changes.
            if (runAlways.Any(g => g.IsMatch(path) || g.IsMatch(Path.GetFileName(path)))) imported.Repeatables.Add(new ImportedRepeatable(path, path, text));
            else imported.Changes.Add(new ImportedChange(ImportedProject.ChangeName(name), path, ChangeFlags.Irreversible, null, text, null, null));
        }
        return imported;
    }

    /// <summary>
    /// Matches $name$ references, which Convert turns into {name}.
    /// </summary>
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

public static partial class GrateImporter
{
    // grate's folders in the order it runs them; the one-time and early folders become changes, so they run before the repeatables.
    private static readonly (string Key, bool Change)[] Folders =
    [
        ("beforeMigration", false), ("alterDatabase", true), ("runAfterCreateDatabase", true), ("runBeforeUp", true), ("up", true),
        ("runFirstAfterUp", true), ("functions", false), ("views", false), ("sprocs", false), ("triggers", false), ("indexes", false),
        ("runAfterOtherAnyTimeScripts", false), ("permissions", false), ("afterMigration", false),
    ];

    /// <summary>
    /// Walks grate's folders in run order; each script becomes an environment-only repeatable, a
    /// repeatable or an irreversible change, depending on its name and folder.
    /// </summary>
    public static ImportedProject Import(GrateImportOptions options)
    {
        if (!Directory.Exists(options.Path)) throw new MigrationException($"{options.Path} is not a folder.");
        // Rejects the first folder override whose key is not one of the known folder keys,
        // comparing without case.
        if (options.Folders.Keys.FirstOrDefault(k => !Folders.Any(f => f.Key.Equals(k, StringComparison.OrdinalIgnoreCase))) is { } unknown)
            throw new MigrationException($"--folder {unknown}: not a grate folder. Known: {string.Join(", ", Folders.Select(f => f.Key))}.");
        var imported = new ImportedProject { Tool = "grate", CanBaselineFromJournal = true };
        for (var i = 0; i < Folders.Length; i++)
        {
            var (key, isChange) = Folders[i];
            // An override renames the folder on disk; otherwise the folder has the key's own name,
            // and a folder that does not exist is skipped.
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
                    // The two-digit folder index keeps each script's folder position in its path;
                    // a permissions script grant.DEV.sql becomes
                    // @env:DEV/12_permissions/grant.DEV.sql.
                    imported.Repeatables.Add(new ImportedRepeatable($"@env:{environment}/{i:00}_{source}", source, script));
                    if (!imported.Environments.Any(e => e.Name == environment))
                        imported.Environments.Add(new ImportedEnvironment(environment, new Dictionary<string, string> { ["host"] = "localhost" }));
                }
                // A script meant for some environments never also becomes a general repeatable or
                // change.
                if (environments.Count > 0) continue;
                if (!isChange)
                {
                    imported.Repeatables.Add(new ImportedRepeatable($"{i:00}_{source}", source, script));
                    anyRepeatable = true;
                    continue;
                }
                // Folders become underscores, so up/tables/orders.sql is named up_tables_orders,
                // or just orders when directory names are ignored.
                var name = ImportedProject.ChangeName(options.IgnoreDirectoryNames ? file : source.Replace('/', '_'));
                // grate runs alterDatabase outside its transaction.
                imported.Changes.Add(new ImportedChange(name, source, ChangeFlags.Irreversible | (key == "alterDatabase" ? ChangeFlags.NoTransaction : 0), null, script, null, null));
            }
            if (anyRepeatable && key is "beforeMigration" or "permissions" or "afterMigration")
                imported.Warnings.Add($"grate runs {folder}/ every time; bsm runs its scripts again only when their text changes.");
        }
        foreach (var (name, value) in options.Tokens) imported.Variables[name] = value;
        // Tokens were listed as undefined while scripts were converted; those that got a value
        // from the options are removed now.
        imported.UndefinedVariables.RemoveAll(imported.Variables.ContainsKey);
        return imported;
    }

    /// <summary>grate's {{Token}} becomes bsm's {Token}; text bsm would read as a variable is escaped.</summary>
    private static string Tokens(string script, GrateImportOptions options, ImportedProject imported)
    {
        // With replacement off, the script is escaped as a whole instead of token by token.
        if (options.TokenReplacementDisabled) return ScriptPreprocessor.EscapeLiteral(script, sqlCmdSyntax: true);
        return TokenRegex().Replace(script, m =>
        {
            // The second alternative is a single-brace {name} the script already contains;
            // wrapping it again doubles its braces so bsm reads it as text.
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

    /// <summary>
    /// Alternative one captures grate's {{Token}}; alternative two matches bsm-style {name},
    /// including dotted names, without a token group.
    /// </summary>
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
    /// <summary>
    /// Reads sqitch.conf, locates the plan, maps the target to an environment, then walks the plan
    /// line by line and builds one change per change line.
    /// </summary>
    public static ImportedProject Import(SqitchImportOptions options)
    {
        var conf = ReadConf(System.IO.Path.Combine(options.Path, "sqitch.conf"));
        var engine = options.Engine ?? conf.GetValueOrDefault("core.engine");
        // An engine-specific top_dir wins over core.top_dir; with neither, the plan and script
        // folders are under the project folder itself.
        var top = System.IO.Path.Combine(options.Path, conf.GetValueOrDefault($"engine.{engine}.top_dir") ?? conf.GetValueOrDefault("core.top_dir") ?? ".");
        var planPath = System.IO.Path.Combine(top, "sqitch.plan");
        if (!File.Exists(planPath)) throw new MigrationException($"{planPath} not found: not a Sqitch project.");
        var imported = new ImportedProject { Tool = "Sqitch", SourceEngine = engine, CanBaselineFromJournal = true };

        var target = conf.GetValueOrDefault($"engine.{engine}.target");
        // The engine's target is either a db: URI itself or the name of a [target "x"] section
        // whose uri is read.
        var uri = target is null || target.StartsWith("db:", StringComparison.Ordinal) ? target : conf.GetValueOrDefault($"target.{target}.uri");
        if (uri is not null && Uri.TryCreate(uri[3..], UriKind.Absolute, out var parsed))
        {
            var settings = new Dictionary<string, string>();
            if (parsed.Host.Length > 0) settings["host"] = parsed.Host;
            if (parsed.Port > 0) settings["port"] = parsed.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/')) is { Length: > 0 } database) settings["database"] = database;
            if (parsed.UserInfo.Length > 0) settings["user"] = Uri.UnescapeDataString(parsed.UserInfo.Split(':')[0]);
            // The environment takes the target's name, or the engine's (else "sqitch") when the
            // target was an inline URI.
            if (settings.Count > 0) imported.Environments.Add(new ImportedEnvironment(target == uri ? engine ?? "sqitch" : target!, settings));
        }

        var lines = File.ReadAllLines(planPath).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#').ToList();
        var project = lines.Select(l => ProjectRegex().Match(l)).FirstOrDefault(m => m.Success)?.Groups[1].Value;
        // current always maps each name to its latest instance seen so far, so a plain dependency
        // resolves to that instance.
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
                // A tag line belongs to the change just above it; @v1.0 is stored on that change
                // as v1.0.
                if (imported.Changes.Count > 0)
                    imported.Changes[^1] = imported.Changes[^1] with { Tags = [.. imported.Changes[^1].Tags, ImportedProject.ChangeName(name[1..] + ".sql")] };
                continue;
            }

            var requires = new List<string>();
            foreach (var dependency in line.Groups["deps"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A dependency qualified with this plan's own project loses its prefix; other
                // projects and conflicts such as !x resolve to nothing and only add a warning.
                var local = project is not null && dependency.StartsWith(project + ":", StringComparison.Ordinal) ? dependency[(project.Length + 1)..] : dependency;
                var at = local.IndexOf('@');
                var resolved = at < 0 ? current.GetValueOrDefault(local) : atTag.GetValueOrDefault(local[(at + 1)..])?.GetValueOrDefault(local[..at]);
                if (resolved is null) imported.Warnings.Add($"{name}: dependency '{dependency}' is not a change of this plan (conflicts and other projects are not imported).");
                else requires.Add(resolved);
            }

            // A reworked change's earlier instances keep their scripts as name@tag, the first such tag after them that has a deploy script.
            var next = lines.FindIndex(i + 1, l => LineRegex().Match(l) is { Success: true } m && m.Groups["name"].Value == name);
            // Tags between this instance and its next rework, for example @v1.0, are where Sqitch
            // keeps the earlier scripts.
            var tags = next < 0 ? [] : lines.Skip(i + 1).Take(next - i - 1).Where(l => l[0] == '@').Select(l => l.Split(' ')[0]).ToList();
            var file = next < 0 ? name : name + (tags.FirstOrDefault(t => File.Exists(System.IO.Path.Combine(top, "deploy", name + t + ".sql"))) ?? tags.FirstOrDefault());
            string? Read(string kind) => System.IO.Path.Combine(top, kind, file + ".sql") is var path && File.Exists(path) ? File.ReadAllText(path) : null;
            var deploy = Read("deploy") ?? throw new MigrationException($"{System.IO.Path.Combine(top, "deploy", file + ".sql")} is missing for change '{name}'.");
            // bsm runs verify scripts in a transaction it rolls back, so Sqitch's BEGIN/ROLLBACK around them goes.
            var (revert, verify) = (Read("revert"), Read("verify") is { } v ? VerifyTransactionRegex().Replace(v, string.Empty) : null);

            // Counts the instances of this name so far; the first users is named users and its
            // rework users_2.
            var bsmName = ChangeName(name, seen[name] = seen.GetValueOrDefault(name) + 1);
            var flags = (revert is null ? ChangeFlags.Irreversible : 0)
                // Sqitch scripts that open their own transaction (its templates do) run outside bsm's.
                | (new[] { deploy, revert }.Any(s => s is not null && TransactionRegex().IsMatch(s)) ? ChangeFlags.NoTransaction : 0);
            var note = line.Groups["note"].Value.Trim();
            // Reworks get a note naming the change they rework, before any note from the plan.
            if (seen[name] > 1) note = $"rework of {name}" + (note.Length > 0 ? ": " + note : "");
            imported.Changes.Add(new ImportedChange(bsmName, $"deploy/{file}.sql", flags, note.Length > 0 ? note : null, deploy, revert, verify) { Requires = requires });
            // Updated only after the dependencies above were resolved, so a rework that requires
            // itself gets the earlier instance.
            current[name] = bsmName;
        }
        return imported;
    }

    /// <summary>
    /// Only the engine name pg, in any case, counts as PostgreSQL; null does not.
    /// </summary>
    public static bool IsPostgres(string? engine) => string.Equals(engine, "pg", StringComparison.OrdinalIgnoreCase);

    /// <summary>The bsm name of a Sqitch change's nth instance in the plan (a rework adds _n); the journal matcher uses it too.</summary>
    internal static string ChangeName(string name, int instance) =>
        ImportedProject.ChangeName(name.Replace('/', '_') + ".sql") + (instance > 1 ? $"_{instance}" : string.Empty);

    /// <summary>sqitch.conf (git config syntax) as section[.subsection].key -> value.</summary>
    private static Dictionary<string, string> ReadConf(string path)
    {
        // Keys compare without case; a missing file yields no settings, so the engine and folders
        // fall back to their defaults.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var section = string.Empty;
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var text = line.Trim();
            // [engine "pg"] becomes the section engine.pg, and a key engine under [core] becomes
            // core.engine; lines starting with # or ; are comments.
            if (text.StartsWith('[')) section = text.Trim('[', ']').Replace("\"", string.Empty).Replace(' ', '.');
            else if (text.IndexOf('=') is var eq and > 0 && text[0] is not ('#' or ';'))
                values[$"{section}.{text[..eq].Trim()}"] = text[(eq + 1)..].Trim().Trim('"');
        }
        return values;
    }

    [GeneratedRegex(@"^%project\s*=\s*(\S+)")]
    private static partial Regex ProjectRegex();

    /// <summary>
    /// Matches an optional + or -, the name up to whitespace or '[', optional bracketed
    /// dependencies and a note after '#'; a leading @ marks a tag line.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(?<name>[^\s\[]+)\s*(?:\[(?<deps>[^\]]*)\])?[^#]*(?:#(?<note>.*))?$")]
    private static partial Regex LineRegex();

    /// <summary>
    /// Multiline, so BEGIN; or START TRANSACTION at the start of any line counts, not only on the
    /// script's first line.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:BEGIN\s*;|START\s+TRANSACTION\b)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex TransactionRegex();

    /// <summary>
    /// Removes whole BEGIN; and ROLLBACK; lines, including their line break, while leaving
    /// statements that only contain these words.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?:BEGIN|ROLLBACK)[ \t]*;[ \t]*\n?", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex VerifyTransactionRegex();
}

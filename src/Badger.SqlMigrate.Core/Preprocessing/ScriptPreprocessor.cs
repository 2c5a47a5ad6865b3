/*
 * Renders SQL scripts by replacing variable references with values from three sources: built-ins,
 * the environment's bsm.yaml variables and --var values. Names are case-insensitive, and a later
 * source overrides an earlier one. Process runs Substitute over the script. Substitute calls
 * Resolve for each reference, and Resolve runs Substitute over a config or command-line value, so
 * variables can refer to one another; a name stack catches cycles and a cache computes each value
 * once per instance. Volatility is passed back up through ref parameters, so the caller learns
 * whether the output depends on per-run values. The static helpers find or escape references
 * without an instance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Core.Preprocessing;

/// <summary>
/// Describe sorts by this order, so built-ins are listed first, then config values, then
/// command-line values.
/// </summary>
public enum VariableSource
{
    BuiltIn,
    Config,
    CommandLine,
}

public sealed record VariableDescription(string Name, string Value, VariableSource Source, string? Description, bool Volatile);

/// <summary>The rendered text, and whether it used a per-run (volatile) value.</summary>
public sealed record PreprocessResult(string Text, bool UsesVolatile);

/// <summary>
/// Substitutes script variables: <c>{name}</c>, <c>{var.name}</c>, <c>$(name)</c> with sqlCmdSyntax, <c>{{name}}</c> as a literal;
/// a first line <c>-- bsm:preprocess off</c> leaves the script alone.
/// </summary>
public sealed partial class ScriptPreprocessor
{
    private const string OffDirective = "-- bsm:preprocess off";

    /// <summary>
    /// The array order is the display order of built-ins in Describe. The Volatile flag here is
    /// what Resolve reports for a built-in.
    /// </summary>
    private static readonly (string Name, string Description, bool Volatile)[] BuiltIns =
    [
        ("env", "environment name", false),
        ("db", "database name", false),
        ("deploy.utc", "UTC time of this run", true),
        ("deploy.user", "user running bsm", true),
        ("deploy.host", "machine running bsm", true),
    ];

    /// <summary>
    /// Value is null only for db when the provider names no database. Because keys ignore case, a
    /// bsm.yaml "Env" replaces the built-in env.
    /// </summary>
    private readonly Dictionary<string, (string? Value, VariableSource Source)> variables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds each value for the life of the instance, so a variable is expanded once however many
    /// scripts refer to it.
    /// </summary>
    private readonly Dictionary<string, (string Value, bool Volatile)> resolved = new(StringComparer.OrdinalIgnoreCase);
    private readonly PreprocessorOptions options;

    /// <param name="environment">Its name is {env}; its Variables are the bsm.yaml values.</param>
    /// <param name="database">{db}, from the provider's ResolveDatabaseName.</param>
    /// <param name="actor">Per-run deploy.* values.</param>
    /// <param name="commandLine">--var values; they override bsm.yaml.</param>
    public ScriptPreprocessor(DeploymentEnvironment environment, string? database, Actor actor, IReadOnlyDictionary<string, string>? commandLine, PreprocessorOptions options)
    {
        this.options = options;
        variables["env"] = (environment.Name, VariableSource.BuiltIn);
        variables["db"] = (database, VariableSource.BuiltIn);
        // Captured once at construction, so every script rendered by this instance sees the same
        // deploy.utc.
        variables["deploy.utc"] = (DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), VariableSource.BuiltIn);
        variables["deploy.user"] = (actor.User, VariableSource.BuiltIn);
        variables["deploy.host"] = (actor.Host, VariableSource.BuiltIn);
        // Later assignments overwrite earlier ones, so command line beats config and config beats
        // built-in. An overridden built-in takes the new source and is then substituted like any
        // config value.
        foreach (var (name, value) in environment.Variables) variables[name] = (value, VariableSource.Config);
        foreach (var (name, value) in commandLine ?? new Dictionary<string, string>()) variables[name] = (value, VariableSource.CommandLine);
    }

    /// <summary>The value of a variable, its references resolved.</summary>
    public string Resolve(string name) => Resolve(name, []).Value;

    public IReadOnlyList<VariableDescription> Describe() =>
        variables
            .OrderBy(v => v.Value.Source)
            .ThenBy(v => Array.FindIndex(BuiltIns, b => b.Name.Equals(v.Key, StringComparison.OrdinalIgnoreCase)) is var i and >= 0 ? i : int.MaxValue)
            .ThenBy(v => v.Key, StringComparer.OrdinalIgnoreCase)
            .Select(v =>
            {
                // Entries that are not built-in get the default tuple, which means a null
                // description and Volatile false.
                var builtIn = v.Value.Source is VariableSource.BuiltIn ? BuiltIns.First(b => b.Name.Equals(v.Key, StringComparison.OrdinalIgnoreCase)) : default;
                return new VariableDescription(v.Key, v.Value.Value ?? "(none)", v.Value.Source, builtIn.Description, builtIn.Volatile);
            })
            .ToList();

    /// <summary>Renders a script; <paramref name="source"/> names it in error messages.</summary>
    public PreprocessResult Process(string script, string source)
    {
        // A disabled script is returned untouched, including its directive line.
        if (IsOff(script)) return new PreprocessResult(script, false);
        var usesVolatile = false;
        // The empty stack marks top level, which is what lets Substitute prefix errors with this
        // script's line.
        var text = Substitute(script, [], (match, message) => $"{source} line {LineOf(script, match.Index)}: {message}", ref usesVolatile);
        return new PreprocessResult(text, usesVolatile);
    }

    public static IReadOnlyList<(string Name, int Line)> FindReferences(string sql, bool sqlCmdSyntax) =>
        IsOff(sql) ? [] : References(sqlCmdSyntax).Matches(sql).Where(m => !m.Groups["literal"].Success).Select(m => (m.Groups["name"].Value, LineOf(sql, m.Index))).ToList();

    public static bool IsBuiltInName(string name) => BuiltIns.Any(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Escapes text so that rendering gives it back unchanged.</summary>
    public static string EscapeLiteral(string sql, bool sqlCmdSyntax)
    {
        if (IsOff(sql)) return sql;
        // $(name) has no escape of its own, so a script holding one is kept out of preprocessing.
        if (sqlCmdSyntax && SqlCmdRegex().IsMatch(sql)) return OffDirective + "\n" + sql;
        // One more brace pair around each {name} or {{name}} renders back to exactly that text.
        return References(false).Replace(sql, m => "{" + m.Value + "}");
    }

    private (string Value, bool Volatile) Resolve(string name, List<string> stack)
    {
        // A variable literally named var.x wins. Otherwise the prefix is dropped, so {var.env}
        // resolves env.
        if (!variables.ContainsKey(name) && name.StartsWith("var.", StringComparison.OrdinalIgnoreCase)) name = name[4..];
        // The cache is checked before the cycle test, so a value already completed is reused even
        // if its name is on the stack.
        if (resolved.TryGetValue(name, out var known)) return known;
        if (!variables.TryGetValue(name, out var variable)) throw new MigrationException($"variable '{name}' is not defined.");
        // For a -> b -> a, the stack is [a, b] when a comes up again, and the message reads "a ->
        // b -> a".
        if (stack.Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new MigrationException($"variable '{name}' refers to itself: {string.Join(" -> ", stack.SkipWhile(s => !s.Equals(name, StringComparison.OrdinalIgnoreCase)).Append(name))}.");
        if (variable.Value is null) throw new MigrationException($"variable '{name}' has no value here: the environment names no database.");

        (string Value, bool Volatile) result;
        // Built-in values are used as they are, so braces in a user or host name are never
        // expanded. BuiltIns names are lowercase, while name keeps the caller's casing, hence
        // ToLowerInvariant.
        if (variable.Source is VariableSource.BuiltIn) result = (variable.Value, BuiltIns.First(b => b.Name == name.ToLowerInvariant()).Volatile);
        else
        {
            var usesVolatile = false;
            stack.Add(name);
            // The name stays on the stack while its own value is substituted, so a reference back
            // to it is caught at the check above.
            var value = Substitute(variable.Value, stack, (_, message) => $"variable '{name}': {message}", ref usesVolatile);
            stack.RemoveAt(stack.Count - 1);
            result = (value, usesVolatile);
        }
        return resolved[name] = result;
    }

    private string Substitute(string text, List<string> stack, Func<Match, string, string> describe, ref bool usesVolatile)
    {
        var anyVolatile = false;
        // A lambda cannot write to a ref parameter, so volatility is gathered in anyVolatile and
        // copied out after Replace.
        var result = References(options.SqlCmdSyntax).Replace(text, match =>
        {
            var name = match.Groups["name"].Value;
            // A literal {{name}} renders as {name}.
            if (match.Groups["literal"].Success) return "{" + name + "}";
            if (!IsDefined(name))
            {
                // Keep leaves the reference exactly as written, for example $(x) stays $(x).
                if (options.Unknown is UnknownVariablePolicy.Keep) return match.Value;
                // $(name) has no literal form, so its hint is the off directive. The five braces
                // in the interpolated string produce {{name}}.
                var hint = match.Value[0] == '$' ? "start the script with '-- bsm:preprocess off'" : $"write {{{{{name}}}}}";
                throw new MigrationException(describe(match, $"variable '{name}' is not defined in bsm.yaml or by --var (or {hint} for a literal)."));
            }
            try
            {
                var (value, isVolatile) = Resolve(name, stack);
                anyVolatile |= isVolatile;
                return value;
            }
            catch (MigrationException ex) when (stack.Count == 0)
            {
                throw new MigrationException(describe(match, ex.Message), ex);
            }
        });
        usesVolatile |= anyVolatile;
        return result;
    }

    private bool IsDefined(string name) =>
        variables.ContainsKey(name) || (name.StartsWith("var.", StringComparison.OrdinalIgnoreCase) && variables.ContainsKey(name[4..]));

    private static bool IsOff(string script)
    {
        // Only the first line is tested. Trailing whitespace, including a '\r', is allowed;
        // leading whitespace is not.
        var end = script.IndexOf('\n', StringComparison.Ordinal);
        return (end < 0 ? script : script[..end]).TrimEnd() == OffDirective;
    }

    private static int LineOf(string text, int index) => text.AsSpan(0, index).Count('\n') + 1;

    private static Regex References(bool sqlCmdSyntax) => sqlCmdSyntax ? WithSqlCmdRegex() : BracesRegex();

    /// <summary>
    /// A name starts with a letter or underscore and has dot-separated segments, so "{1}" or "{a.}"
    /// is not a reference and stays as text.
    /// </summary>
    private const string Name = @"(?<name>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)*)";

    /// <summary>
    /// The literal alternative is listed first, so "{{a}}" is matched whole rather than as "{a}"
    /// inside braces.
    /// </summary>
    [GeneratedRegex(@"(?<literal>\{\{" + Name + @"\}\})|\{" + Name + @"\}")]
    private static partial Regex BracesRegex();

    [GeneratedRegex(@"(?<literal>\{\{" + Name + @"\}\})|\{" + Name + @"\}|\$\(" + Name + @"\)")]
    private static partial Regex WithSqlCmdRegex();

    [GeneratedRegex(@"\$\(" + Name + @"\)")]
    private static partial Regex SqlCmdRegex();
}

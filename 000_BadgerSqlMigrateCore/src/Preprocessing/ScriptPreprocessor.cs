using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Core.Preprocessing;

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
public sealed class ScriptPreprocessor
{
    /// <param name="environment">Its name is {env}; its Variables are the bsm.yaml values.</param>
    /// <param name="database">{db}, from the provider's ResolveDatabaseName.</param>
    /// <param name="actor">Per-run deploy.* values.</param>
    /// <param name="commandLine">--var values; they override bsm.yaml.</param>
    public ScriptPreprocessor(DeploymentEnvironment environment, string? database, Actor actor, IReadOnlyDictionary<string, string>? commandLine, PreprocessorOptions options)
    {
        throw new NotImplementedException();
    }

    /// <summary>The value of a variable, its references resolved.</summary>
    public string Resolve(string name) => throw new NotImplementedException();

    public IReadOnlyList<VariableDescription> Describe() => throw new NotImplementedException();

    /// <summary>Renders a script; <paramref name="source"/> names it in error messages.</summary>
    public PreprocessResult Process(string script, string source) => throw new NotImplementedException();

    public static IReadOnlyList<(string Name, int Line)> FindReferences(string sql, bool sqlCmdSyntax) => throw new NotImplementedException();

    public static bool IsBuiltInName(string name) => throw new NotImplementedException();

    /// <summary>Escapes text so that rendering gives it back unchanged.</summary>
    public static string EscapeLiteral(string sql, bool sqlCmdSyntax) => throw new NotImplementedException();
}

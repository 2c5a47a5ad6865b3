using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Project;

namespace Badger.SqlMigrate.Core.Import;

public sealed record ImportedChange(string Name, string Source, ChangeFlags Flags, string? Note, string Deploy, string? Revert, string? Verify)
{
    public IReadOnlyList<string> Requires { get; init; } = [];

    public IReadOnlyList<string> Tags { get; init; } = [];
}

/// <summary>Path is inside repeatable/, or "@env:&lt;env&gt;/&lt;file&gt;" for an environment script.</summary>
public sealed record ImportedRepeatable(string Path, string Source, string Script);

public sealed record ImportedEnvironment(string Name, IReadOnlyDictionary<string, string> Settings);

/// <summary>Another tool's project converted in memory, ready to write as a bsm project.</summary>
public sealed partial class ImportedProject
{
    public required string Tool { get; init; }

    public string? SourceEngine { get; init; }

    public List<ImportedChange> Changes { get; } = [];

    public List<ImportedRepeatable> Repeatables { get; } = [];

    public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> UndefinedVariables { get; } = [];

    public List<ImportedEnvironment> Environments { get; } = [];

    public string? DefaultEnvironment { get; init; }

    public List<string> Warnings { get; } = [];

    public bool CanBaselineFromJournal { get; init; }

    public void WriteScripts(string directory)
    {
        var plan = new StringBuilder(PlanFile.Header);
        var author = System.Environment.GetEnvironmentVariable("BSM_AUTHOR") ?? System.Environment.UserName;
        foreach (var change in Changes)
        {
            var folder = Path.Combine(directory, ProjectPaths.ChangesFolder, change.Name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, ProjectPaths.DeployScript), change.Deploy);
            if (change.Revert is not null) File.WriteAllText(Path.Combine(folder, ProjectPaths.RevertScript), change.Revert);
            if (change.Verify is not null) File.WriteAllText(Path.Combine(folder, ProjectPaths.VerifyScript), change.Verify);
            plan.Append(PlanFile.FormatChange(new PlanChange(change.Name, change.Requires, change.Flags, DateTimeOffset.UtcNow, author, change.Note, 0))).Append('\n');
            foreach (var tag in change.Tags) plan.Append('@').Append(tag).Append('\n');
        }
        File.WriteAllText(Path.Combine(directory, ProjectPaths.PlanFile), plan.ToString());

        foreach (var repeatable in Repeatables)
        {
            var path = repeatable.Path.StartsWith("@env:", StringComparison.Ordinal)
                ? Path.Combine(directory, ProjectPaths.EnvironmentsFolder, repeatable.Path[5..])
                : Path.Combine(directory, ProjectPaths.RepeatableFolder, repeatable.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, repeatable.Script);
        }
    }

    /// <summary>A valid plan name made from a source script's name; the journal matcher applies it to the names a tool recorded.</summary>
    internal static string ChangeName(string source)
    {
        var name = InvalidNameCharacters().Replace(Path.GetFileNameWithoutExtension(source), "_").TrimStart('.', '-');
        return name.Length == 0 ? "_" : name;
    }

    [GeneratedRegex("[^A-Za-z0-9_.-]")]
    private static partial Regex InvalidNameCharacters();
}

public static class ImportYaml
{
    public static string Write(ImportedProject imported, string providerId)
    {
        var postgres = providerId == "postgresql";
        var yaml = new StringBuilder($"# Badger SQL Migrate configuration, imported from {imported.Tool}\nprovider: {providerId}\n");
        var environments = imported.Environments.Count > 0 ? imported.Environments
            : [new ImportedEnvironment("local", new Dictionary<string, string>
            {
                ["host"] = "localhost", ["port"] = postgres ? "5432" : "1433", ["database"] = postgres ? "mydatabase" : "MyDatabase",
                ["authentication"] = "password", ["user"] = postgres ? "postgres" : "sa",
            })];
        yaml.Append($"defaultEnvironment: {Quote(imported.DefaultEnvironment ?? environments[0].Name)}\n\n");

        yaml.Append("# Script variables, referenced as {Name} in scripts.\nvariables:").Append(imported.Variables.Count == 0 && imported.UndefinedVariables.Count == 0 ? " {}\n" : "\n");
        foreach (var (name, value) in imported.Variables) yaml.Append($"  {Quote(name)}: {Quote(value)}\n");
        foreach (var name in imported.UndefinedVariables) yaml.Append($"  # {name}: \"\"    # no value in the {imported.Tool} project: fill it in\n");

        yaml.Append("\nenvironments:\n");
        foreach (var environment in environments)
        {
            yaml.Append($"  {Quote(environment.Name)}:\n");
            foreach (var (key, value) in environment.Settings)
                yaml.Append($"    {key}: {(key == "port" ? value : Quote(value))}\n");
            // Passwords are never copied from the source project.
            if (environment.Settings.ContainsKey("user"))
                yaml.Append($"    password: ${{env:BSM_{Regex.Replace(environment.Name.ToUpperInvariant(), "[^A-Z0-9]", "_")}_PASSWORD}}\n");
            if (imported.Environments.Count == 0)
                yaml.Append(postgres ? "    tls:\n      mode: optional                   # local development only\n" : "    tls:\n      mode: mandatory\n      trustServerCertificate: true   # local development only\n");
        }
        return yaml.ToString();
    }

    private static string Quote(string value) => JsonSerializer.Serialize(value);
}

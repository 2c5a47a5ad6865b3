/*
 * Builds a migration project from disk: the plan, each change's deploy, revert and verify scripts,
 * and the repeatable scripts, optionally joined by one environment's folder. Plan problems,
 * missing files and failed include expansions all go into Problems instead of being thrown, so one
 * Load reports all of them. Each change gets a hash of its scripts and a chain id that hashes the
 * previous chain id with the change's name and script hash, so HeadChainId stands for the whole
 * ordered history up to the last change. Files spliced in by the provider's includes are gathered
 * into IncludedFiles.
 */
using System.Text;
using Badger.SqlMigrate.Core.Hashing;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Project;

public static class ProjectPaths
{
    public const string ConfigFile = "bsm.yaml";
    public const string PlanFile = "bsm.plan";
    public const string ChangesFolder = "changes";
    public const string RepeatableFolder = "repeatable";
    public const string EnvironmentsFolder = "environments";
    public const string DeployScript = "deploy.sql";
    public const string RevertScript = "revert.sql";
    public const string VerifyScript = "verify.sql";
}

/// <summary>A plan change with its scripts (includes spliced in) and hashes.</summary>
public sealed record MigrationChange(string Name, PlanChange Plan, string DeployScript, string? RevertScript, string? VerifyScript, string ScriptHash, string ChainId);

/// <summary>A repeatable: repeatable/&lt;path&gt;, or @&lt;env&gt;/&lt;file&gt; from environments/&lt;env&gt;/.</summary>
public sealed record RepeatableScript(string Name, string Script, string Hash);

public sealed class MigrationProject
{
    public required string Root { get; init; }

    public required IReadOnlyList<MigrationChange> Changes { get; init; }

    public required IReadOnlyList<RepeatableScript> Repeatables { get; init; }

    public required IReadOnlyList<string> Problems { get; init; }

    /// <summary>Files the provider's include commands spliced into the scripts (full paths).</summary>
    public IReadOnlySet<string> IncludedFiles { get; init; } = new HashSet<string>();

    /// <summary>
    /// Null for an empty plan. Otherwise it is the last chain id, which depends on every earlier
    /// change.
    /// </summary>
    public string? HeadChainId => Changes.Count == 0 ? null : Changes[^1].ChainId;

    public MigrationChange? Find(string name) => Changes.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Loads the plan and its scripts. <paramref name="environment"/> names the environment whose
    /// environments/&lt;name&gt;/ scripts join the repeatables; null means none.
    /// </summary>
    public static MigrationProject Load(string directory, string providerId, string? environment, IScriptIncludes? includes)
    {
        var root = Path.GetFullPath(directory);
        var plan = PlanFile.Load(Path.Combine(root, ProjectPaths.PlanFile));
        var problems = new List<string>(plan.Problems);
        var included = new HashSet<string>(StringComparer.Ordinal);

        // If expansion fails, the problem is recorded under label and the unexpanded script is
        // used, so loading goes on. included is shared by every Read and so collects every spliced
        // file.
        string Read(string path, string label)
        {
            var script = ContentHasher.ReadNormalized(path);
            if (includes is null) return script;
            try { return includes.Expand(script, path, root, included); }
            catch (MigrationException ex)
            {
                problems.Add($"{label}: {ex.Message}");
                return script;
            }
        }

        string? ReadOptional(string folder, string name, string file)
        {
            var path = Path.Combine(folder, file);
            return File.Exists(path) ? Read(path, $"{ProjectPaths.ChangesFolder}/{name}/{file}") : null;
        }

        var changes = new List<MigrationChange>();
        // The chain starts from an empty string, so the first chain id is Hash(name + scriptHash).
        var previous = string.Empty;
        foreach (var change in plan.Changes)
        {
            var folder = Path.Combine(root, ProjectPaths.ChangesFolder, change.Name);
            // A change without its folder or deploy.sql stays in the list with an empty deploy, so the
            // positions and chain ids of the others do not shift while the problem is being fixed.
            if (!Directory.Exists(folder)) problems.Add($"{ProjectPaths.ChangesFolder}/{change.Name}: folder is missing for plan change '{change.Name}'.");
            else if (!File.Exists(Path.Combine(folder, ProjectPaths.DeployScript))) problems.Add($"{ProjectPaths.ChangesFolder}/{change.Name}/{ProjectPaths.DeployScript} is missing.");
            // A missing deploy becomes "", while a missing revert or verify stays null;
            // HashScripts records these as length 0 and -1, so the two hash differently.
            var deploy = ReadOptional(folder, change.Name, ProjectPaths.DeployScript) ?? string.Empty;
            var revert = ReadOptional(folder, change.Name, ProjectPaths.RevertScript);
            var verify = ReadOptional(folder, change.Name, ProjectPaths.VerifyScript);
            var scriptHash = HashScripts(deploy, revert, verify);
            // For changes a then b: chain(a) = Hash("" + "a" + h_a) and chain(b) = Hash(chain(a) +
            // "b" + h_b). Editing a's scripts therefore changes both ids.
            previous = ContentHasher.Hash(previous + change.Name + scriptHash);
            changes.Add(new MigrationChange(change.Name, change, deploy, revert, verify, scriptHash, previous));
        }

        var repeatables = new List<RepeatableScript>();
        void AddScripts(string folder, string prefix, string label)
        {
            if (!Directory.Exists(folder)) return;
            // Files are read recursively, named by their relative path with forward slashes, and
            // sorted ordinally, so names and order are the same on every OS.
            var files = Directory.EnumerateFiles(folder, "*.sql", SearchOption.AllDirectories)
                .Select(f => (Path: f, Name: Path.GetRelativePath(folder, f).Replace('\\', '/')))
                .OrderBy(f => f.Name, StringComparer.Ordinal);
            foreach (var (path, name) in files)
            {
                var script = Read(path, $"{label}/{name}");
                repeatables.Add(new RepeatableScript(prefix + name, script, ContentHasher.Hash(script)));
            }
        }
        AddScripts(Path.Combine(root, ProjectPaths.RepeatableFolder), string.Empty, ProjectPaths.RepeatableFolder);
        if (environment is not null)
            AddScripts(Path.Combine(root, ProjectPaths.EnvironmentsFolder, environment), $"@{environment}/", $"{ProjectPaths.EnvironmentsFolder}/{environment}");

        return new MigrationProject { Root = root, Changes = changes, Repeatables = repeatables, Problems = problems, IncludedFiles = included };
    }

    // Each script is labelled and length-prefixed, so moving text from one script to another, or
    // deleting an optional one, changes the hash.
    private static string HashScripts(string deploy, string? revert, string? verify)
    {
        var text = new StringBuilder();
        // For example, deploy "x" with no revert and no verify gives the text "deploy.sql
        // 1\nxrevert.sql -1\nverify.sql -1\n".
        foreach (var (label, script) in new[] { (ProjectPaths.DeployScript, deploy), (ProjectPaths.RevertScript, revert), (ProjectPaths.VerifyScript, verify) })
            text.Append(label).Append(' ').Append(script?.Length ?? -1).Append('\n').Append(script);
        return ContentHasher.Hash(text.ToString());
    }
}

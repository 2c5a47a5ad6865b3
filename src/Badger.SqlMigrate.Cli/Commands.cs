/*
 * Implements every bsm command as a static method that returns a process exit code, with Run
 * turning a MigrationException or a cancellation into an error message and exit code 1. Commands
 * that only touch project files (init, import, add, tag, rework, bundle, plan, vars, render) read
 * or write them through BsmConfig, PlanFile and MigrationProject, and are blocked by
 * RequireWorkingCopy when they would write under --bundle. Database commands call Connect, which
 * opens the workspace, resolves provider and environment, validates it, loads the project,
 * prepares any SSH tunnel and token provider, opens a session and wraps it in a MigrationEngine
 * inside a disposable ConnectedContext. Open caches each extracted bundle for the rest of the
 * process, so several lookups in one run share one extraction. Commands that change a database or
 * journal in a way that needs consent pass through Confirm before the engine call that does the
 * work.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Badger.SqlMigrate.Connectivity;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Bundles;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Engine;
using Badger.SqlMigrate.Core.Hashing;
using Badger.SqlMigrate.Core.Import;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Preprocessing;
using Badger.SqlMigrate.Core.Project;
using Badger.SqlMigrate.Core.Providers;
using Badger.SqlMigrate.Providers.PostgreSql;
using Badger.SqlMigrate.Providers.SqlServer;

namespace Badger.SqlMigrate.Cli;

/// <summary>
/// Command implementations. Each returns a process exit code: 0 success,
/// 1 operational/drift failure, 3 not up to date (with exit code flag).
/// </summary>
public static class Commands
{
    /// <summary>
    /// Maps provider ids to factories, so Resolve can turn the id from bsm.yaml or the command line
    /// into a provider; the same PostgreSQL factory is registered under two ids.
    /// </summary>
    public static readonly ProviderRegistry Providers = new ProviderRegistry()
        .Register(SqlServerProvider.IdValue, () => new SqlServerProvider())
        .Register(PostgreSqlProvider.IdValue, () => new PostgreSqlProvider())
        // "postgres" is accepted on the command line as a synonym.
        .Register("postgres", () => new PostgreSqlProvider());

    /// <summary>
    /// Drops any build metadata after '+', so an informational version of "2.1.0+build" becomes
    /// "2.1.0"; without the attribute it is "0.0.0". The value is stamped into generated script
    /// headers, bundles and the Actor passed to each engine.
    /// </summary>
    public static string ToolVersion { get; } = typeof(Commands).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// Name patterns always excluded when scripting schema differences, so the journal tables of
    /// other migration tools and EF Core are not scripted as schema. AddFromDiff adds the user's
    /// --exclude patterns after these; DiffSchema uses them alone.
    /// </summary>
    private static readonly string[] DefaultScriptExclusions =
    [
        "*.flyway_schema_history", "*.SchemaVersions", "grate.*", "RoundhousE.*", "sqitch.*", "*.__EFMigrationsHistory",
    ];

    /// <summary>
    /// Used by EnvShow only: the environment is serialized to a JsonNode with these settings so
    /// Mask can rewrite secret values before printing; nulls are omitted and enums are written as
    /// camelCase strings.
    /// </summary>
    private static readonly JsonSerializerOptions ShowJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Bundles extracted so far this run; the same bundle extracts once.</summary>
    private static readonly Dictionary<string, Workspace> OpenedBundles = new(StringComparer.Ordinal);

    public const int Ok = 0;
    public const int Failed = 1;
    /// <summary>
    /// Returned only when the caller passed an exit-code flag and the database or schema is behind;
    /// every other success path returns Ok.
    /// </summary>
    public const int NotUpToDate = 3;

    /// <summary>
    /// Exceptions other than MigrationException and OperationCanceledException are not caught here
    /// and propagate to the caller.
    /// </summary>
    public static async Task<int> Run(GlobalOptions g, Func<GlobalOptions, Task<int>> action)
    {
        try { return await action(g); }
        catch (MigrationException ex) { g.Out.Error(ex.Message); return Failed; }
        catch (OperationCanceledException) { g.Out.Error("cancelled."); return Failed; }
    }

    /// <summary>
    /// The synchronous command runs inside the lambda that the async overload awaits in its try
    /// block, so its MigrationException is caught the same way.
    /// </summary>
    public static Task<int> Run(GlobalOptions g, Func<GlobalOptions, int> action)
        => Run(g, x => Task.FromResult(action(x)));

    // ------------------------------------------------------------------
    // project
    // ------------------------------------------------------------------

    public static int Init(GlobalOptions g, string providerId)
    {
        // Checked before anything is created, so running init with --bundle leaves no folders
        // behind.
        RequireWorkingCopy(g, "init");
        var provider = Providers.Resolve(providerId);
        // Directory.CreateDirectory does nothing for an existing folder, and WriteIfMissing keeps
        // existing files, so init over an existing project only fills in what is missing.
        var dir = Path.GetFullPath(g.ProjectDir);
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, ProjectPaths.ChangesFolder));
        Directory.CreateDirectory(Path.Combine(dir, ProjectPaths.RepeatableFolder));
        Directory.CreateDirectory(Path.Combine(dir, ProjectPaths.EnvironmentsFolder));

        // The PostgreSQL id gets its own template; every other provider gets the SQL Server
        // template with the resolved id written into its provider line.
        WriteIfMissing(Path.Combine(dir, ProjectPaths.ConfigFile), provider.Id == PostgreSqlProvider.IdValue ? PostgreSqlConfigTemplate : SqlServerConfigTemplate(provider.Id));
        WriteIfMissing(Path.Combine(dir, ProjectPaths.PlanFile), PlanFile.Header);
        WriteGitAttributes(dir);
        g.Out.Success($"initialized {provider.DisplayName} project in {dir}");
        g.Out.Info("next: bsm add <change-name>");
        return Ok;
    }

    /// <summary>
    /// MapConnection picks the JDBC URL mapper that matches the target provider, so Flyway's
    /// connection settings are translated for that database.
    /// </summary>
    public static int ImportFlyway(GlobalOptions g, string path, string? configFile, string[] locations, bool dryRun, string providerId = SqlServerProvider.IdValue)
    {
        RequireWorkingCopy(g, "import");
        var provider = Providers.Resolve(providerId);
        var imported = FlywayImporter.Import(new FlywayImportOptions
        {
            Path = path,
            ConfigFile = configFile,
            Locations = locations,
            MapConnection = provider.Id == PostgreSqlProvider.IdValue ? JdbcPostgreSql.Map : JdbcSqlServer.Map,
        });
        // Every importer ends in WriteImport, which refuses an occupied folder, marks
        // non-transactional changes and writes or previews the project.
        return WriteImport(g, imported, dryRun, provider);
    }

    public static int ImportDbUp(GlobalOptions g, string path, bool fileNames, string[] runAlways, bool noVariables, bool dryRun, string providerId = SqlServerProvider.IdValue)
    {
        RequireWorkingCopy(g, "import");
        // --var values are handed to DbUp as its variables unless noVariables turns substitution
        // off.
        var imported = DbUpImporter.Import(new DbUpImportOptions
        {
            Path = path,
            FileNamesOnly = fileNames,
            RunAlways = runAlways,
            Variables = ParseVariables(g.Variables),
            VariablesDisabled = noVariables,
        });
        return WriteImport(g, imported, dryRun, Providers.Resolve(providerId));
    }

    public static int ImportGrate(GlobalOptions g, string path, string[] folders, string[] environments,
        bool ignoreDirectoryNames, bool noTokens, bool dryRun, string providerId = SqlServerProvider.IdValue)
    {
        RequireWorkingCopy(g, "import");
        // Keys compare case-insensitively and a repeated key overwrites the earlier one; the
        // importer receives the final map.
        var folderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in folders)
        {
            // Split at the first '=': "up = ddl" gives key "up" and folder "ddl" after trimming,
            // and "run=a=b" gives key "run" and "a=b".
            var index = pair.IndexOf('=', StringComparison.Ordinal);
            // An index of -1 means no '=', and 0 means an empty key such as "=ddl"; both are
            // rejected, while an empty folder name after '=' passes.
            if (index <= 0) throw new MigrationException($"--folder expects key=name (e.g. up=ddl), got '{pair}'.");
            folderMap[pair[..index].Trim()] = pair[(index + 1)..].Trim();
        }

        // Each --environment value may hold several names, so "-e dev,test -e prod" yields dev,
        // test and prod; empty entries and surrounding spaces are dropped.
        var imported = GrateImporter.Import(new GrateImportOptions
        {
            Path = path,
            Folders = folderMap,
            Tokens = ParseVariables(g.Variables),
            Environments = environments.SelectMany(e => e.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList(),
            IgnoreDirectoryNames = ignoreDirectoryNames,
            TokenReplacementDisabled = noTokens,
        });
        return WriteImport(g, imported, dryRun, Providers.Resolve(providerId));
    }

    public static int ImportSqitch(GlobalOptions g, string path, string? engine, bool dryRun, string? providerId = null)
    {
        RequireWorkingCopy(g, "import");
        var imported = SqitchImporter.Import(new SqitchImportOptions { Path = path, Engine = engine });
        // With no --provider, the engine recorded in the Sqitch project decides: PostgreSQL when
        // IsPostgres says so, SQL Server otherwise.
        providerId ??= SqitchImporter.IsPostgres(imported.SourceEngine) ? PostgreSqlProvider.IdValue : SqlServerProvider.IdValue;
        return WriteImport(g, imported, dryRun, Providers.Resolve(providerId));
    }

    /// <summary>
    /// Shared by all importers: refuses to write into an existing project, flags changes that
    /// cannot share the deploy transaction, then either reports as JSON or lists what goes where
    /// and writes the project unless this is a dry run.
    /// </summary>
    private static int WriteImport(GlobalOptions g, ImportedProject imported, bool dryRun, IDatabaseProvider provider)
    {
        var dir = Path.GetFullPath(g.ProjectDir);
        // Either file existing means a project is already here; importing over it would mix two
        // plans.
        foreach (var file in new[] { ProjectPaths.ConfigFile, ProjectPaths.PlanFile })
            if (File.Exists(Path.Combine(dir, file)))
                throw new MigrationException($"{Path.Combine(dir, file)} already exists. Import into a new folder: bsm import ... -C <new folder>.");

        var changesRoot = Path.Combine(dir, ProjectPaths.ChangesFolder);
        // A missing or empty changes folder is accepted; any file or folder inside it stops the
        // import.
        if (Directory.Exists(changesRoot) && Directory.EnumerateFileSystemEntries(changesRoot).Any())
            throw new MigrationException($"{changesRoot} is not empty. Import into a new folder.");

        // Rewrites imported.Changes in place before anything is printed or written, so both output
        // forms and the written project carry the added !notx flags.
        MarkNonTransactional(imported, provider);
        // Lowercased once for the JSON tool field and for the '--from' hint printed after a real
        // import.
        var tool = imported.Tool.ToLowerInvariant();

        // The JSON path writes the same files as the text path when not a dry run, but does not
        // reload the project afterwards and returns Ok.
        if (g.Out.Json)
        {
            if (!dryRun)
            {
                Directory.CreateDirectory(dir);
                imported.WriteScripts(dir);
                Directory.CreateDirectory(Path.Combine(dir, ProjectPaths.EnvironmentsFolder));
                File.WriteAllText(Path.Combine(dir, ProjectPaths.ConfigFile), ImportYaml.Write(imported, provider.Id), Utf8NoBom);
                WriteGitAttributes(dir);
            }
            g.Out.WriteJson(new
            {
                tool,
                dryRun,
                changes = imported.Changes.Select(c => new { name = c.Name, source = c.Source, flags = c.Flags.ToString(), note = c.Note }),
                repeatables = imported.Repeatables.Select(r => new { path = r.Path, source = r.Source }),
                variables = imported.Variables,
                undefinedVariables = imported.UndefinedVariables,
                environments = imported.Environments.Select(e => e.Name),
                warnings = imported.Warnings.Distinct(),
            });
            return Ok;
        }

        foreach (var change in imported.Changes)
        {
            // Builds a space-separated marker list with absent markers dropped, so a change
            // flagged NoTransaction that also has a revert script shows "!notx (revert)".
            var flags = string.Join(' ', new[] { change.Flags.HasFlag(ChangeFlags.NoTransaction) ? "!notx" : null, change.Flags.HasFlag(ChangeFlags.Irreversible) ? "!irreversible" : null, change.Revert is not null ? "(revert)" : null }.Where(f => f is not null));
            Console.WriteLine($"  {change.Source,-50} -> {ProjectPaths.ChangesFolder}/{change.Name} {g.Out.Paint(flags, "\x1b[90m")}");
        }
        foreach (var repeatable in imported.Repeatables)
        {
            // Paths starting with "@env:" are per-environment scripts: the five-character prefix
            // is removed and the rest goes under the environments folder, so "@env:dev/seed.sql"
            // lands in that folder as dev/seed.sql; all other paths go under the repeatable
            // folder.
            var target = repeatable.Path.StartsWith("@env:", StringComparison.Ordinal) ? $"{ProjectPaths.EnvironmentsFolder}/{repeatable.Path[5..]}" : $"{ProjectPaths.RepeatableFolder}/{repeatable.Path}";
            Console.WriteLine($"  {repeatable.Source,-50} -> {target}");
        }
        // Variables are shown in the {name} form that scripts use; those the importer found
        // without a value follow with a prompt to define them.
        foreach (var (name, value) in imported.Variables) g.Out.Line("{" + name + "}", value);
        foreach (var name in imported.UndefinedVariables) g.Out.Line("{" + name + "}", "(no value: define it in bsm.yaml)");
        // The environment that the import marked as default is tagged so the user can see which
        // one bsm.yaml will select.
        foreach (var environment in imported.Environments)
            g.Out.Line("environment", environment.Name + (environment.Name == imported.DefaultEnvironment ? " (default)" : string.Empty));
        foreach (var warning in imported.Warnings.Distinct()) g.Out.Warn(warning);

        // A dry run stops after the listing, before any folder or file is created.
        if (dryRun)
        {
            g.Out.Success($"would import {imported.Changes.Count} change(s) and {imported.Repeatables.Count} repeatable(s) from {imported.Tool} into {dir}.");
            return Ok;
        }

        // Scripts are written before bsm.yaml and .gitattributes; the environments folder is
        // created even when no environment scripts were imported.
        Directory.CreateDirectory(dir);
        imported.WriteScripts(dir);
        Directory.CreateDirectory(Path.Combine(dir, ProjectPaths.EnvironmentsFolder));
        File.WriteAllText(Path.Combine(dir, ProjectPaths.ConfigFile), ImportYaml.Write(imported, provider.Id), Utf8NoBom);
        WriteGitAttributes(dir);

        // The result must load: problems here would break the next command.
        var project = MigrationProject.Load(dir, provider.Id, environment: null, provider.Includes);
        // Problems are printed but the written files stay; the command then returns Failed so
        // scripts notice.
        foreach (var problem in project.Problems) g.Out.Error(problem);
        g.Out.Success($"imported {imported.Changes.Count} change(s) and {imported.Repeatables.Count} repeatable(s) from {imported.Tool} into {dir}; plan head {Short(project.HeadChainId)}.");
        g.Out.Info("next: review bsm.yaml, then 'bsm plan check'. New databases: 'bsm deploy'.");
        // Chooses the follow-up hint: a tool whose journal can be read gets the 'baseline --from'
        // form, others must name the last change already present.
        if (imported.CanBaselineFromJournal)
            g.Out.Info($"databases {imported.Tool} already manages: 'bsm baseline --from {tool} -e <environment>' records what they have without running it.");
        else
            g.Out.Info("existing databases: 'bsm baseline --to <change> -e <environment>' records the changes they already have without running them.");
        return project.Problems.Count == 0 ? Ok : Failed;
    }

    // Mark (do not fail) imported changes that contain statements that cannot run inside the provider's
    // deploy transaction, so 'bsm deploy' executes them in autocommit.
    private static void MarkNonTransactional(ImportedProject imported, IDatabaseProvider provider)
    {
        // Collects the names of newly marked changes for a single combined warning.
        var marked = new List<string>();
        // Indexed loop because each change is a record replaced with a modified copy rather than
        // changed in place.
        for (var i = 0; i < imported.Changes.Count; i++)
        {
            var change = imported.Changes[i];
            // Changes already flagged are skipped, so the warning lists only those this method
            // marked.
            if (change.Flags.HasFlag(ChangeFlags.NoTransaction)) continue;
            // Each script is linted under its own kind; revert and verify may be null and are
            // skipped.
            var scripts = new[] { ("deploy", change.Deploy), ("revert", change.Revert), ("verify", change.Verify) };
            // A BSM001 diagnostic from the provider's linter on any of the three scripts is what
            // marks the change.
            if (scripts.Any(s => s.Item2 is not null && provider.Linter.Lint(s.Item2, new LintContext(change.Name, s.Item1, change.Flags)).Any(d => d.Code == "BSM001")))
            {
                // The with-expression keeps all other flags and only ORs in NoTransaction.
                imported.Changes[i] = change with { Flags = change.Flags | ChangeFlags.NoTransaction };
                marked.Add(change.Name);
            }
        }
        // Added to imported.Warnings, which both output paths print after removing duplicates.
        if (marked.Count > 0)
            imported.Warnings.Add("marked !notx because they contain statements that cannot run in a transaction: "
                + string.Join(", ", marked) + ". A failure part way leaves partial work, so make them safe to re-run.");
    }

    public static int Add(GlobalOptions g, string name, string[] requires, string? note, bool noTx, bool irreversible)
    {
        // Add writes scripts and the plan, so it is refused under --bundle like every other
        // writing command.
        RequireWorkingCopy(g, "add");
        var dir = Path.GetFullPath(g.ProjectDir);
        var config = BsmConfig.Load(dir);
        // The configured provider decides how the header comments of the new scripts are
        // formatted.
        var provider = Providers.Resolve(config.Provider);
        // The name is validated before the plan is read or any folder is created.
        if (!PlanFile.IsValidName(name)) throw new MigrationException($"Invalid change name '{name}'. Use letters, digits, '-', '_' or '.'.");

        var planPath = Path.Combine(dir, ProjectPaths.PlanFile);
        var plan = PlanFile.Load(planPath);
        // IndexOf returns -1 for a missing name, so zero or more means the name is taken.
        if (plan.IndexOf(name) >= 0) throw new MigrationException($"Change '{name}' already exists in the plan.");
        // Every required change must already be in the plan, so a dependency can only point at an
        // earlier change.
        foreach (var dependency in requires)
            if (plan.IndexOf(dependency) < 0) throw new MigrationException($"Required change '{dependency}' is not in the plan.");

        var changeDir = Path.Combine(dir, ProjectPaths.ChangesFolder, name);
        // Checked separately from the plan because a folder can exist without a plan entry;
        // creating over it would mix old files into the new change.
        if (Directory.Exists(changeDir)) throw new MigrationException($"Folder {ProjectPaths.ChangesFolder}/{name} already exists.");
        Directory.CreateDirectory(changeDir);

        // Each script starts with a provider-style comment and a blank line, written without a
        // byte-order mark.
        File.WriteAllText(Path.Combine(changeDir, ProjectPaths.DeployScript), provider.FormatComment("Deploy " + name) + "\n\n", Utf8NoBom);
        // An irreversible change gets no revert.sql at all.
        if (!irreversible)
            File.WriteAllText(Path.Combine(changeDir, ProjectPaths.RevertScript), provider.FormatComment("Revert " + name + ": undo everything deploy.sql does") + "\n\n", Utf8NoBom);
        File.WriteAllText(Path.Combine(changeDir, ProjectPaths.VerifyScript), provider.FormatComment("Verify " + name + ": raise an error if the deploy did not take effect (optional; delete if unused)") + "\n\n", Utf8NoBom);

        // Literal 0 converts to the flags enum, so with neither switch set the flags are empty.
        var flags = (noTx ? ChangeFlags.NoTransaction : 0) | (irreversible ? ChangeFlags.Irreversible : 0);
        // BSM_AUTHOR wins; otherwise the operating-system user name is used with every space
        // replaced by an underscore.
        var author = Environment.GetEnvironmentVariable("BSM_AUTHOR") ?? Environment.UserName.Replace(' ', '_');
        var line = PlanFile.FormatChange(new PlanChange(name, requires, flags, DateTimeOffset.UtcNow, author, note, 0));
        // The plan line is appended only after the scripts exist, so a failure while writing files
        // leaves the plan unchanged.
        AppendLine(planPath, line);

        g.Out.Success($"added {name}");
        g.Out.Info($"  {ProjectPaths.ChangesFolder}/{name}/{ProjectPaths.DeployScript}");
        if (!irreversible) g.Out.Info($"  {ProjectPaths.ChangesFolder}/{name}/{ProjectPaths.RevertScript}");
        g.Out.Info($"  {ProjectPaths.ChangesFolder}/{name}/{ProjectPaths.VerifyScript}");
        return Ok;
    }

    /// <summary>
    /// Writes a change from what a database has beyond the plan: it builds a shadow database from
    /// the plan up to the source's last applied change, scripts what turns that shadow into the
    /// source, writes the scripts as a new change and, with record, journals it as applied on the
    /// source.
    /// </summary>
    public static async Task<int> AddFromDiff(GlobalOptions g, string name, string[] requires, string? note, string? shadowEnvironment, bool keepShadow, string[] exclude, bool dryRun, bool record, CancellationToken ct)
    {
        RequireWorkingCopy(g, "add");
        var baseDir = Path.GetFullPath(g.ProjectDir);
        // Connects to the source first; the context is disposed when the method returns, after the
        // shadow objects declared later in the try block.
        await using var ctx = await Connect(g, ct);
        // The shadow database carries only the repeatables and the change now being written, so a
        // name already taken in the plan or on disk must fail before anything is built.
        if (!PlanFile.IsValidName(name)) throw new MigrationException($"Invalid change name '{name}'. Use letters, digits, '-', '_' or '.'.");
        var planPath = Path.Combine(baseDir, ProjectPaths.PlanFile);
        var plan = PlanFile.Load(planPath);
        if (plan.IndexOf(name) >= 0 || Directory.Exists(Path.Combine(baseDir, ProjectPaths.ChangesFolder, name))) throw new MigrationException($"Change '{name}' already exists.");
        foreach (var dependency in requires) if (plan.IndexOf(dependency) < 0) throw new MigrationException($"Required change '{dependency}' is not in the plan.");
        // Both the scripter and the scratch-database factory are optional provider capabilities; a
        // provider without either stops here before any database is created.
        var scripter = ctx.Provider.Scripter ?? throw new MigrationException($"{ctx.Provider.DisplayName} cannot script schema differences.");
        if (ctx.Provider.ScratchDatabases is not { } scratchFactory) throw new MigrationException($"{ctx.Provider.DisplayName} cannot build a shadow database to compare against.");

        // Refuse a source that has changes already written but not applied: deploy its plan prefix if
        // it is behind, repair if it was edited.
        var status = await ctx.Engine.StatusAsync(ct);
        // Requires no edited changes, no journal entries missing from the plan and a certified
        // history, so the source holds exactly a prefix of the plan in plan order.
        if (status.Mismatched.Any() || status.Orphans.Count > 0 || !status.Certified)
            throw new MigrationException($"'{ctx.Environment.Name}' must have exactly a prefix of the plan deployed, in order (check 'bsm status'); otherwise the comparison would include other differences. Deploy or rebase it first.");
        // With changes a, b and c applied the shadow is deployed up to "c"; with none applied it
        // is null and the shadow gets only repeatables.
        var baseline = status.Applied.Count == 0 ? null : status.Applied[^1].Name;
        g.Out.Muted($"comparing {ctx.Session.Description} with a shadow database built from the plan" + (baseline is null ? " (repeatables only)" : $" up to '{baseline}'"));

        // A named shadow environment is resolved from bsm.yaml and gets its own tunnel and token
        // provider through Prepare; otherwise the source's environment and session context are
        // reused and no second tunnel is opened.
        var shadowEnv = shadowEnvironment is null ? ctx.Environment : ctx.Config.ResolveEnvironment(shadowEnvironment, null);
        SessionContext shadowContext;
        SshTunnel? shadowTunnel = null;
        if (shadowEnvironment is not null) (shadowContext, shadowTunnel) = Prepare(g, ctx.Provider, shadowEnv, baseDir);
        else shadowContext = ctx.Context;
        try
        {
            // Loaded without an environment name, the same way as LoadProject.
            var project = MigrationProject.Load(baseDir, ctx.Provider.Id, environment: null, ctx.Provider.Includes);

            // The factory creates the scratch database on the shadow environment's server;
            // keepShadow is passed to it, and it is disposed at the end of the try block.
            await using var scratch = await scratchFactory.CreateAsync(shadowEnv, shadowContext, keepShadow, ct);
            // Starts from the source environment, so variables and state schema stay the source's,
            // and replaces every connection field with the scratch database's, so the shadow
            // engine deploys into the scratch database.
            var shadowSettings = ctx.Environment with
            {
                Host = scratch.Environment.Host,
                Port = scratch.Environment.Port,
                ConnectionString = scratch.Environment.ConnectionString,
                Database = scratch.Environment.Database,
                Authentication = scratch.Environment.Authentication,
                User = scratch.Environment.User,
                Password = scratch.Environment.Password,
                Entra = scratch.Environment.Entra,
                Tls = scratch.Environment.Tls,
                Ssh = scratch.Environment.Ssh,
                ConnectionProperties = scratch.Environment.ConnectionProperties,
            };
            await using var shadowSession = await ctx.Provider.OpenSessionAsync(shadowSettings, shadowContext, ct);
            // NullMigrationLog keeps the shadow deploy's progress out of the command's output; the
            // same --var values apply as on the source.
            var shadowEngine = new MigrationEngine(project, ctx.Provider, shadowSettings, shadowSession, Actor.Current(ToolVersion), NullMigrationLog.Instance, ParseVariables(g.Variables))
            {
                Preprocessing = ctx.Config.Preprocessor,
                // The shadow is on the source's host (or a container of it) while naming another environment.
                AllowEnvironmentMismatch = true,
            };
            // OnlyRepeatables is set exactly when there is no baseline, matching the two cases
            // shown for baseline.
            await shadowEngine.DeployAsync(new DeployOptions { To = baseline, OnlyRepeatables = baseline is null }, ct);
            // A repeatable's text depends on variables, so the shadow needs its own rendering.
            var repeatables = project.Repeatables.Select(r => shadowEngine.Render(r.Name, ScriptKinds.Repeatable, r.Script, null).Text).ToArray();
            if (keepShadow) g.Out.Info($"shadow database kept: {scratch.Environment.Database}");

            // Source is the shadow and target the live source, as in DiffSchema, so the deploy
            // script turns the shadow into the source and carries only what the source has beyond
            // the plan; the rendered repeatables are passed along with it.
            var script = await scripter.ScriptAsync(scratch.Session, ctx.Session, new SchemaScriptOptions
            {
                StateSchema = ctx.Environment.StateSchema,
                Exclude = [.. DefaultScriptExclusions, .. exclude],
                RepeatableScripts = repeatables,
            }, ct);

            // Summary lines are printed before the warnings and before any file is written.
            foreach (var line in script.Summary) Console.WriteLine("  " + line);
            // Values in the script are the shadow's, so flag any that are the source environment's.
            var warnings = script.Warnings.ToList();
            // Adds a warning for each environment variable value that appears literally in the
            // generated deploy script.
            warnings.AddRange(EnvironmentValues(ctx.Engine, script.Deploy));
            foreach (var warning in warnings) g.Out.Warn(warning);
            // An empty deploy script ends here without writing; the message depends on whether
            // warnings were raised.
            if (script.Deploy.Length == 0)
            {
                g.Out.Success(warnings.Count == 0 ? $"no schema differences: '{ctx.Environment.Name}' matches the plan." : "nothing to script.");
                return Ok;
            }

            // The revert script's header carries no summary or warnings; both scripts go through
            // GeneratedScript for the same preprocessing handling.
            var deploy = GeneratedScript(ctx, $"Deploy {name}", script.Summary, warnings, script.Deploy);
            var revert = GeneratedScript(ctx, $"Revert {name}", [], [], script.Revert);
            // The dry run prints only the deploy script and writes neither files nor the plan
            // line.
            if (dryRun) { Console.WriteLine(deploy); g.Out.Success($"would add {name} ({script.Summary.Count} difference(s)); nothing written."); return Ok; }

            var changeDir = Path.Combine(baseDir, ProjectPaths.ChangesFolder, name);
            // Only deploy.sql and revert.sql are written; a generated change has no verify script.
            Directory.CreateDirectory(changeDir);
            File.WriteAllText(Path.Combine(changeDir, ProjectPaths.DeployScript), deploy, Utf8NoBom);
            File.WriteAllText(Path.Combine(changeDir, ProjectPaths.RevertScript), revert, Utf8NoBom);
            // GO or session SET statements: this change cannot share the deploy transaction.
            var noTx = new[] { deploy, revert }.Any(s => ctx.Provider.Linter.Lint(s, new LintContext(name, ScriptKinds.Deploy, ChangeFlags.None)).Any(d => d.Code == "BSM001"));
            // Same author rule as Add, and the note defaults to the source environment's name.
            var author = Environment.GetEnvironmentVariable("BSM_AUTHOR") ?? Environment.UserName.Replace(' ', '_');
            AppendLine(planPath, PlanFile.FormatChange(new PlanChange(name, requires, noTx ? ChangeFlags.NoTransaction : ChangeFlags.None, DateTimeOffset.UtcNow, author, note ?? $"generated from {ctx.Environment.Name}", 0)));
            // DataLoss, reported by the scripter, is shouted in the success line.
            g.Out.Success($"added {name}: {script.Summary.Count} difference(s){(script.DataLoss ? ", WITH DATA LOSS" : string.Empty)}. Review the scripts before committing.");
            g.Out.Info($"  {ProjectPaths.ChangesFolder}/{name}/{ProjectPaths.DeployScript}");
            g.Out.Info($"  {ProjectPaths.ChangesFolder}/{name}/{ProjectPaths.RevertScript}");

            // The scripts are only what this source needs if the change is journaled on it.
            if (record)
            {
                // The project now has the new change; the session and environment are the source's.
                var recordEngine = new MigrationEngine(
                    MigrationProject.Load(baseDir, ctx.Provider.Id, environment: null, ctx.Provider.Includes), ctx.Provider, ctx.Environment,
                    ctx.Session, Actor.Current(ToolVersion), g.Out, ParseVariables(g.Variables)) { Preprocessing = ctx.Config.Preprocessor, AllowEnvironmentMismatch = g.ClaimEnvironment };
                // The project is loaded again because the earlier instance was loaded before the
                // new plan line existed; RecordAppliedAsync journals the change on the source
                // without running its scripts.
                await recordEngine.RecordAppliedAsync(name, "generated from this database by bsm add --from-diff", ct);
                g.Out.Info($"recorded {name} as applied in '{ctx.Environment.Name}' (it already has these changes). If you edit the scripts, use 'bsm repair {name}' here or 'bsm rebase'.");
            }
        }
        finally { shadowTunnel?.Dispose(); }
        return Ok;
    }

    // Header comments above the generated SQL, kept after a leading preprocess directive.
    private static string GeneratedScript(ConnectedContext ctx, string title, IReadOnlyList<string> summary, IReadOnlyList<string> warnings, string sql)
    {
        // Every header line is a provider comment: title, generation date in UTC, one line per
        // summary entry and one per warning, followed by a blank line.
        var header = new StringBuilder();
        header.Append(ctx.Provider.FormatComment($"{title}: generated by Badger SQL Migrate {ToolVersion} from '{ctx.Environment.Name}' on {DateTimeOffset.UtcNow:yyyy-MM-dd}. Review before committing.")).Append('\n');
        foreach (var line in summary) header.Append(ctx.Provider.FormatComment("  " + line)).Append('\n');
        foreach (var warning in warnings) header.Append(ctx.Provider.FormatComment("WARNING: " + warning)).Append('\n');
        // The returned body is checked below for a leading '-- bsm:preprocess off' line.
        var body = ScriptPreprocessor.EscapeLiteral(sql, ctx.Config.Preprocessor.SqlCmdSyntax);
        // Without that directive the header simply goes before the body.
        if (!body.StartsWith("-- bsm:preprocess off", StringComparison.Ordinal)) return header + "\n" + body;
        // Otherwise the header goes after the directive's line so the directive stays first: for
        // "-- bsm:preprocess off\nCREATE ..." nl is the index after the first newline; when the
        // directive is the whole body IndexOf gives -1, nl is 0 and the header comes first.
        var nl = body.IndexOf('\n') + 1;
        return body[..nl] + header + "\n" + body[nl..];
    }

    // Values of this environment's variables that appear literally in a generated script would be
    // baked in for every environment; flag them.
    private static IEnumerable<string> EnvironmentValues(MigrationEngine engine, string sql)
    {
        // Checks the environment's own variables plus the built-in env and db names, each once
        // regardless of case.
        var names = engine.Environment.Variables.Keys.Concat(["env", "db"]).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            string value;
            // Resolution goes through the engine's preprocessor, so the value is what a deploy
            // would substitute.
            try { value = engine.Preprocessor.Resolve(name); }
            // A variable that cannot be resolved is skipped.
            catch (MigrationException) { continue; }
            // Values under four characters and "dbo" are skipped so short or generic values do not
            // raise warnings.
            if (value.Length < 4 || string.Equals(value, "dbo", StringComparison.OrdinalIgnoreCase)) continue;
            // Matches the value as a whole word, ignoring case: the lookarounds reject a
            // neighbouring letter, digit or underscore, so "sales" matches in "sales.Orders" or
            // "[sales]" but not inside "wholesales". Results are produced lazily as the caller
            // enumerates.
            if (Regex.IsMatch(sql, @"(?<![A-Za-z0-9_])" + Regex.Escape(value) + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase))
                yield return $"the script contains '{value}', the value of {{{name}}} in '{engine.Environment.Name}'. If it differs per environment, replace it with {{{name}}}.";
        }
    }

    public static int Tag(GlobalOptions g, string name)
    {
        RequireWorkingCopy(g, "tag");
        var dir = Path.GetFullPath(g.ProjectDir);
        if (!PlanFile.IsValidName(name)) throw new MigrationException($"Invalid tag name '{name}'.");
        var planPath = Path.Combine(dir, ProjectPaths.PlanFile);
        var plan = PlanFile.Load(planPath);
        // A tag line attaches to the change before it, so a plan without changes has nothing to
        // tag.
        if (plan.Changes.Count == 0) throw new MigrationException("The plan has no changes to tag.");
        // Tag names are unique across the whole plan, compared ordinally.
        if (plan.Changes.Any(c => c.Tags.Contains(name, StringComparer.Ordinal))) throw new MigrationException($"Tag '@{name}' already exists.");
        // The tag is appended after the last change, which the success message names.
        AppendLine(planPath, "@" + name);
        g.Out.Success($"tagged {plan.Changes[^1].Name} as @{name}");
        return Ok;
    }

    public static int PlanCheck(GlobalOptions g)
    {
        // PlanCheck needs no database: the engine gets a placeholder environment named "check" and
        // the offline session, and lint must not query it.
        var (project, provider) = LoadProject(g);
        var engine = new MigrationEngine(project, provider, new DeploymentEnvironment { Name = "check" }, OfflineSession.Instance, Actor.Current(ToolVersion), g.Out);
        var lint = engine.Lint();
        // Errors are the project's load problems plus error-level lint; warnings come only from
        // lint. CheckVariableReferences then appends to the lists, and only errors decide the exit
        // code.
        var errors = project.Problems.Concat(lint.Where(l => l.Diagnostic.Severity == LintSeverity.Error).Select(FormatLint)).ToList();
        var warnings = lint.Where(l => l.Diagnostic.Severity == LintSeverity.Warning).Select(FormatLint).ToList();
        CheckVariableReferences(g, project, errors, warnings);

        // JSON and text report the same lists; the text form prints warnings before errors and a
        // summary only when there are no errors.
        if (g.Out.Json) g.Out.WriteJson(new { ok = errors.Count == 0, changes = project.Changes.Count, head = project.HeadChainId, errors, warnings });
        else
        {
            foreach (var warning in warnings) g.Out.Warn(warning);
            foreach (var error in errors) g.Out.Error(error);
            if (errors.Count == 0) g.Out.Success($"plan ok: {project.Changes.Count} changes, {project.Repeatables.Count} repeatables, head {Short(project.HeadChainId)}");
        }
        return errors.Count == 0 ? Ok : Failed;
    }

    internal static string FormatLint((string Change, string Kind, LintDiagnostic Diagnostic) l)
        => $"{l.Change}/{l.Kind}.sql line {l.Diagnostic.Line}: {l.Diagnostic.Message} [{l.Diagnostic.Code}]";

    // A {Name} or {var.Name} that nothing can resolve fails at deploy; catch it when the file is
    // written or imported, per environment. Built-in names are never flagged.
    private static void CheckVariableReferences(GlobalOptions g, MigrationProject project, List<string> errors, List<string> warnings)
    {
        // Reads bsm.yaml from the workspace's config folder, which under --bundle can be the
        // bundle's own copy.
        var config = BsmConfig.Load(Open(g).ConfigDir);
        // Under the Keep policy unknown references stay in the text unchanged, so none of them can
        // fail a deploy.
        if (config.Preprocessor.Unknown is UnknownVariablePolicy.Keep) return;

        // Names passed with --var count as defined for every environment.
        var supplied = ParseVariables(g.Variables).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each deployable environment maps to the set of variable names config.VariableNames gives
        // for it, so every reference is checked per environment.
        var byEnvironment = config.DeployableEnvironments.ToDictionary(e => e, config.VariableNames);
        // Deploy, revert and verify of every change plus every repeatable, each with a display
        // path; absent scripts are filtered out below.
        var scripts = project.Changes.SelectMany(c => new[]
        {
            (Path: $"{c.Name}/{ProjectPaths.DeployScript}", Sql: c.DeployScript),
            (Path: $"{c.Name}/{ProjectPaths.RevertScript}", Sql: c.RevertScript),
            (Path: $"{c.Name}/{ProjectPaths.VerifyScript}", Sql: c.VerifyScript),
        }).Concat(project.Repeatables.Select(r => (Path: $"{ProjectPaths.RepeatableFolder}/{r.Name}", Sql: r.Script)));

        foreach (var (path, sql) in scripts.Where(s => s.Sql is not null))
        {
            foreach (var reference in ScriptPreprocessor.FindReferences(sql!, config.Preprocessor.SqlCmdSyntax))
            {
                // A "var." prefix is removed before lookup, so {var.Region} is checked as Region,
                // while the messages keep the name as written.
                var name = reference.Name.StartsWith("var.", StringComparison.OrdinalIgnoreCase) ? reference.Name[4..] : reference.Name;
                // Built-in names and --var names are never reported.
                if (ScriptPreprocessor.IsBuiltInName(name) || supplied.Contains(name)) continue;
                var missing = byEnvironment.Where(e => !e.Value.Contains(name)).Select(e => e.Key).ToList();
                // Defined in no environment gives one error that also suggests doubling the braces
                // for literal text; defined in some gives an error listing the others. With no
                // deployable environments missing stays empty and nothing is reported.
                if (byEnvironment.Count > 0 && missing.Count == byEnvironment.Count)
                    errors.Add($"{path} line {reference.Line}: variable '{reference.Name}' is not defined in bsm.yaml (or write {{{{{reference.Name}}}}} for a literal).");
                else if (missing.Count > 0)
                    errors.Add($"{path} line {reference.Line}: variable '{reference.Name}' is not defined for environment(s) {string.Join(", ", missing)}.");
            }
        }
    }

    public static int Vars(GlobalOptions g)
    {
        var (engine, _) = OfflineEngine(g);
        // Sensitive names are masked; built-ins show the value Describe reports; other variables
        // are resolved through the preprocessor, with a failure shown inline. raw keeps the
        // unresolved text only for non-sensitive, non-built-in variables.
        var variables = engine.Preprocessor.Describe().Select(v => new
        {
            v.Name,
            value = IsSensitive(v.Name) ? "********" : v.Source is VariableSource.BuiltIn ? v.Value : ValueOrError(engine, v.Name),
            raw = v.Source is VariableSource.BuiltIn || IsSensitive(v.Name) ? null : v.Value,
            source = v.Source.ToString().ToLowerInvariant(),
            v.Description,
            v.Volatile,
        }).ToList();
        if (g.Out.Json) { g.Out.WriteJson(new { environment = engine.Environment.Name, variables }); return Ok; }
        g.Out.Line("environment", engine.Environment.Name);
        // Groups follow the order in which sources first appear; the lowercased source names
        // builtin and config get readable headings, and every other source is labelled --var.
        foreach (var group in variables.GroupBy(v => v.source))
        {
            g.Out.Highlight(group.Key == "builtin" ? "built-in" : group.Key == "config" ? "bsm.yaml" : "--var");
            foreach (var v in group)
            {
                // Shows "(= raw)" when resolution changed the text, for example raw "{env}-db"
                // resolving to "dev-db"; otherwise the description if there is one.
                var detail = v.raw is not null && v.raw != v.value ? "  (= " + v.raw + ")"
                    : v.Description is not null ? "  # " + v.Description : string.Empty;
                // Names are padded to 26 characters so values line up, and the detail is painted
                // with a dim color escape.
                Console.WriteLine(("  {" + v.Name + "}").PadRight(26) + " " + v.value + g.Out.Paint(detail, "\x1b[90m"));
            }
        }
        return Ok;
    }

    public static int Render(GlobalOptions g, string name, string kind)
    {
        // Render uses the offline engine, so it shows text for the selected environment without
        // connecting.
        var (engine, project) = OfflineEngine(g);
        string? script;
        string? version = null;
        // Change names are looked up before repeatables, so a change shadows a repeatable of the
        // same name.
        var change = project.Find(name);
        if (change is not null)
        {
            // --kind applies to changes only; any other value is rejected here.
            script = kind switch { ScriptKinds.Deploy => change.DeployScript, ScriptKinds.Revert => change.RevertScript, ScriptKinds.Verify => change.VerifyScript, _ => throw new MigrationException("--kind must be deploy, revert or verify.") };
            // Changes pass their script hash to Render; repeatables pass null.
            version = change.ScriptHash;
        }
        else if (project.Repeatables.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.Ordinal)) is { } repeatable)
        {
            script = repeatable.Script;
            // A repeatable has a single script, so the requested kind is replaced.
            kind = ScriptKinds.Repeatable;
        }
        else throw new MigrationException($"'{name}' is not a change or repeatable (repeatables are named like views/vCustomer.sql or @dev/seed.sql).");
        // A change without the requested script, such as an irreversible one asked for revert,
        // fails with its name.
        if (script is null) throw new MigrationException($"{name} has no {kind}.sql.");

        var result = engine.Render(name, kind, script, version);
        Console.Write(result.Text);
        // Adds a final newline only when the rendered text lacks one.
        if (!result.Text.EndsWith('\n')) Console.WriteLine();
        // UsesVolatile means the text used per-run variables, so two renders will differ.
        if (result.UsesVolatile)
            g.Out.Warn("uses per-run variables (deploy.*); the rendered text differs on every run and is not hash-tracked.");
        return Ok;
    }

    private static bool IsSensitive(string name)
    {
        // Matches name endings after lowercasing, so "DbPassword", "ApiKey" and "AccessToken" are
        // all masked.
        var lower = name.ToLowerInvariant();
        return lower.EndsWith("password", StringComparison.Ordinal) || lower.EndsWith("secret", StringComparison.Ordinal)
            || lower.EndsWith("token", StringComparison.Ordinal) || lower.EndsWith("key", StringComparison.Ordinal);
    }

    internal static string ValueOrError(MigrationEngine engine, string name)
    {
        // Returns the error text instead of throwing, so one unresolvable variable does not stop
        // Vars from listing the rest.
        try { return engine.Preprocessor.Resolve(name); }
        catch (MigrationException ex) { return "<error: " + ex.Message + ">"; }
    }

    // Rendering without a connection: engine on a session that throws if anything queries it.
    private static (MigrationEngine Engine, MigrationProject Project) OfflineEngine(GlobalOptions g)
    {
        // Resolves workspace, config, provider and environment the same way as Connect, but does
        // not validate the environment or open a session.
        var workspace = Open(g);
        var config = BsmConfig.Load(workspace.ConfigDir);
        var provider = Providers.Resolve(config.Provider);
        var environment = config.ResolveEnvironment(g.Environment, g.ConnectionString);
        // Loaded with the environment name, unlike LoadProject, so environment-specific content is
        // included.
        var project = MigrationProject.Load(workspace.ProjectDir, provider.Id, environment.Name, provider.Includes);
        var engine = new MigrationEngine(project, provider, environment, OfflineSession.Instance, Actor.Current(ToolVersion), g.Out, ParseVariables(g.Variables))
        { Preprocessing = config.Preprocessor };
        return (engine, project);
    }

    /// <summary>
    /// Session for engines that must not reach a database: every query, execute and transaction
    /// call throws InvalidOperationException, Message subscriptions are ignored and disposal does
    /// nothing, so a single shared instance serves PlanCheck and OfflineEngine.
    /// </summary>
    private sealed class OfflineSession : IDatabaseSession
    {
        public static readonly OfflineSession Instance = new();
        public event Action<string>? Message { add { } remove { } }
        public string Description => "offline";
        public bool InTransaction => false;
        public TimeSpan? CommandTimeout { get; set; }
        public Task BeginTransactionAsync(CancellationToken cancellationToken) => throw Offline();
        public Task CommitAsync(CancellationToken cancellationToken) => throw Offline();
        public Task RollbackAsync(CancellationToken cancellationToken) => throw Offline();
        public Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken) => throw Offline();
        public Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken) => throw Offline();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        private static InvalidOperationException Offline() => new("No database connection in offline mode.");
    }

    public static int PlanShow(GlobalOptions g)
    {
        // Reads the project only; the provider is not needed here.
        var (project, _) = LoadProject(g);
        if (g.Out.Json)
        {
            g.Out.WriteJson(new
            {
                head = project.HeadChainId,
                changes = project.Changes.Select(c => new { c.Name, c.Plan.Requires, flags = c.Plan.Flags.ToString(), c.Plan.Tags, hash = c.ScriptHash, chainId = c.ChainId }),
                repeatables = project.Repeatables.Select(r => new { r.Name, hash = r.Hash }),
            });
            return Ok;
        }
        // Each line shows the short chain id, the change name and any tags prefixed with '@';
        // repeatables follow in a dimmer style with their short content hash.
        foreach (var change in project.Changes)
        {
            var tags = change.Plan.Tags.Count > 0 ? "  " + string.Join(' ', change.Plan.Tags.Select(t => "@" + t)) : string.Empty;
            g.Out.Info($"{Short(change.ChainId)}  {change.Name}{tags}");
        }
        foreach (var repeatable in project.Repeatables)
            g.Out.Muted($"{Short(repeatable.Hash)}  repeatable/{repeatable.Name}");
        // An empty plan has no head and prints "(empty)".
        g.Out.Highlight($"plan head {project.HeadChainId ?? "(empty)"}");
        return Ok;
    }

    // ------------------------------------------------------------------
    // engine commands
    // ------------------------------------------------------------------

    public static async Task<int> Status(GlobalOptions g, bool exitCode, CancellationToken ct)
    {
        // Status is computed once and drives both the JSON and text output and the exit code.
        await using var ctx = await Connect(g, ct);
        var status = await ctx.Engine.StatusAsync(ct);
        if (g.Out.Json)
        {
            // The JSON form reports the recorded environment as is; the text form only mentions it
            // when it differs from the selected one.
            g.Out.WriteJson(new
            {
                target = ctx.Session.Description,
                environment = ctx.Environment.Name,
                recordedEnvironment = await ctx.Engine.GetRecordedEnvironmentAsync(ct),
                upToDate = status.UpToDate,
                certified = status.Certified,
                databaseHead = status.DatabaseHeadChainId,
                planHead = status.PlanHeadChainId,
                changes = status.Changes.Select(c => new { name = c.Change.Name, state = c.State.ToString().ToLowerInvariant(), deployedAtUtc = c.Applied?.DeployedAtUtc, deployedBy = c.Applied?.DeployedBy, outOfOrder = c.Applied?.AppliedOutOfOrder ?? false }),
                orphans = status.Orphans.Select(o => o.Name),
            });
        }
        else
        {
            var recorded = await ctx.Engine.GetRecordedEnvironmentAsync(ct);
            g.Out.Line("environment", ctx.Environment.Name + (recorded is not null && recorded != ctx.Environment.Name ? $" (database belongs to '{recorded}')" : string.Empty));
            g.Out.Line("target", ctx.Session.Description);

            foreach (var change in status.Changes)
            {
                // Applied and mismatched get their own marks; every other state is shown as
                // pending.
                var (mark, color) = change.State switch { ChangeState.Applied => ("+", "\x1b[32m"), ChangeState.Mismatched => ("!", "\x1b[31m"), _ => ("-", "\x1b[33m") };
                // Applied changes show deployment time, who deployed them and whether they were
                // applied out of order or baselined.
                var detail = change.State switch
                {
                    ChangeState.Applied => $"{change.Applied!.DeployedAtUtc:yyyy-MM-dd HH:mm}Z {change.Applied.DeployedBy}{(change.Applied.AppliedOutOfOrder ? " (out of order)" : string.Empty)}{(change.Applied.Baselined ? " (baseline)" : string.Empty)}",
                    ChangeState.Mismatched => "EDITED AFTER DEPLOY (hash mismatch)",
                    _ => "pending",
                };
                Console.WriteLine($"  {g.Out.Paint(mark, color)} {change.Change.Name,-40} {detail}");
            }
            // Orphans are journal entries whose change no longer appears in the plan.
            foreach (var orphan in status.Orphans)
                Console.WriteLine($"  {g.Out.Paint("?", "\x1b[35m")} {orphan.Name,-40} deployed but not in plan");
            g.Out.Info(string.Empty);
            g.Out.Line("database head", Short(status.DatabaseHeadChainId));
            g.Out.Line("plan head", Short(status.PlanHeadChainId));
            // Three outcomes: up to date and certified, up to date but applied out of plan order,
            // or counts of pending, edited and orphaned changes.
            if (status.UpToDate && status.Certified) g.Out.Success("up to date and certified: database history is identical to the plan.");
            else if (status.UpToDate) g.Out.Warn("all changes applied, but not in plan order; contents match, history order differs (not certified).");
            else g.Out.Info($"{status.Pending.Count()} pending, {status.Mismatched.Count()} edited, {status.Orphans.Count} not in plan{(status.Certified ? string.Empty : "; history not certified")}.");
        }
        // Only pending state matters for the exit code; a database that is up to date but not
        // certified still returns Ok.
        return exitCode && !status.UpToDate ? NotUpToDate : Ok;
    }

    public static async Task<int> Deploy(GlobalOptions g, string? to, bool dryRun, string? scriptPath, OrderingPolicy? ordering, bool yes, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        // With a script path the SQL is written to a file and nothing is deployed, so the
        // protected-environment check below is not reached.
        if (scriptPath is not null)
        {
            var script = await ctx.Engine.GenerateScriptAsync(to, ct);
            await File.WriteAllTextAsync(scriptPath, script, Utf8NoBom, ct);
            g.Out.Success($"wrote {scriptPath}");
            return Ok;
        }

        // A dry run never asks; a protected environment asks with the pending count, and Confirm
        // then requires typing the environment name.
        if (!dryRun && ctx.Environment.Protected)
        {
            var pendingCount = (await ctx.Engine.StatusAsync(ct)).Pending.Count();
            Confirm(g, yes, ctx.Environment, $"Deploy {pendingCount} pending change(s) to protected environment '{ctx.Environment.Name}' ({ctx.Session.Description})?");
        }

        g.Out.Muted($"deploying to {ctx.Session.Description} (environment {ctx.Environment.Name}){(dryRun ? " [dry run]" : string.Empty)}");
        // To limits the deploy to a change or tag; ordering overrides the environment's ordering
        // when given.
        var result = await ctx.Engine.DeployAsync(new DeployOptions { To = to, DryRun = dryRun, Ordering = ordering }, ct);

        // An empty result covers both changes and repeatables before the up-to-date message is
        // used.
        if (g.Out.Json) g.Out.WriteJson(result);
        else if (result.Deployed.Count == 0 && result.Repeatables.Count == 0) g.Out.Success("nothing to deploy; database is up to date.");
        else g.Out.Success($"{(dryRun ? "would deploy" : "deployed")} {result.Deployed.Count} change(s), {result.Repeatables.Count} repeatable(s).");
        return Ok;
    }

    public static async Task<int> Revert(GlobalOptions g, string? to, int? last, bool all, string[] repeatables, bool dryRun, bool yes, bool allowVariableDrift, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        var options = new RevertOptions { To = to, Last = last, All = all, Repeatables = repeatables, AllowVariableDrift = allowVariableDrift };
        // A dry-run pass lists what would be undone, so the command can stop when nothing applies
        // and name the affected items in the question.
        if (!dryRun)
        {
            var preview = await ctx.Engine.RevertAsync(options with { DryRun = true }, ct);
            var undone = preview.Reverted.Concat(preview.Repeatables).ToList();
            if (undone.Count == 0) { g.Out.Success("nothing to revert."); return Ok; }
            // Restoring repeatables and reverting changes are worded differently; neither question
            // starts with "Deploy", so Confirm asks even outside a protected environment unless
            // --yes is given.
            var what = repeatables.Length > 0 ? $"Restore the previous definition of {undone.Count} repeatable(s) in" : $"Revert {undone.Count} change(s) from";
            Confirm(g, yes, ctx.Environment, $"{what} '{ctx.Environment.Name}' ({ctx.Session.Description}): {string.Join(", ", undone)}?");
        }
        // In a dry run this is the only engine call; otherwise it repeats the previewed operation
        // for real.
        var applied = await ctx.Engine.RevertAsync(options with { DryRun = dryRun }, ct);
        if (g.Out.Json) g.Out.WriteJson(applied);
        else if (repeatables.Length > 0)
        {
            g.Out.Success($"{(dryRun ? "would restore" : "restored")} {applied.Repeatables.Count} repeatable(s) to their previous definition.");
            // The working copy still has the newer repeatable, so the next deploy puts it back
            // unless that file changes too.
            g.Out.Info("the working copy still has the newer version, so the next deploy re-applies it unless you change it too.");
        }
        else g.Out.Success($"{(dryRun ? "would revert" : "reverted")} {applied.Reverted.Count} change(s).");
        return Ok;
    }

    public static async Task<int> Repair(GlobalOptions g, string[] names, bool all, string? reason, bool dryRun, bool yes, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        var options = new RepairOptions { Names = names, All = all, Reason = reason };

        // The preview shows whether anything differs at all.
        var preview = await ctx.Engine.RepairAsync(options with { DryRun = true }, ct);
        if (preview.Repaired.Count == 0)
        {
            if (g.Out.Json) g.Out.WriteJson(preview); else g.Out.Success("nothing to repair; deployed changes match the working copy.");
            return Ok;
        }

        // Each changed change is listed with the script files that differ from the journal.
        foreach (var change in preview.Repaired)
            g.Out.Info($"  {change.Name}: {string.Join(", ", change.Scripts)} differ from what was deployed");

        // deploy.sql here would be recorded under its new hash, so a copy deployed elsewhere
        // silently keeps the old version.
        var deployChanged = preview.Repaired.Where(r => r.Scripts.Contains(ProjectPaths.DeployScript)).Select(r => r.Name).ToList();
        if (deployChanged.Count > 0)
            g.Out.Warn(string.Join(", ", deployChanged) + ": deploy.sql was edited. Repair does not run it, so other databases that already have the change keep the old version. " +
                       "Only repair edits that change nothing (comments, formatting); put real changes in a new change with 'bsm rework'.");

        if (dryRun)
        {
            if (g.Out.Json) g.Out.WriteJson(preview); else g.Out.Success($"would repair {preview.Repaired.Count} change(s).");
            return Ok;
        }

        // force is true when a deploy script changed, so typing the environment name is required
        // even in an unprotected environment.
        Confirm(g, yes, ctx.Environment, $"Record the working copy of {string.Join(", ", preview.Repaired.Select(r => r.Name))} as deployed to '{ctx.Environment.Name}' ({ctx.Session.Description}) without running anything?", deployChanged.Count > 0);
        // The real repair uses the original options without the dry-run override.
        var applied = await ctx.Engine.RepairAsync(options, ct);
        if (g.Out.Json) g.Out.WriteJson(applied);
        else g.Out.Success($"repaired {applied.Repaired.Count} change(s); the journal now matches the working copy.");
        return Ok;
    }

    /// <summary>
    /// Starts a new change from an existing one: its deploy.sql is the old deploy script to edit,
    /// its revert.sql re-runs the old deploy, and it requires the old change in the plan.
    /// </summary>
    public static int Rework(GlobalOptions g, string name, string? newName, string? note)
    {
        RequireWorkingCopy(g, "rework");
        var dir = Path.GetFullPath(g.ProjectDir);
        var config = BsmConfig.Load(dir);
        var provider = Providers.Resolve(config.Provider);

        var planPath = Path.Combine(dir, ProjectPaths.PlanFile);
        var plan = PlanFile.Load(planPath);
        var index = plan.IndexOf(name);
        if (index < 0) throw new MigrationException($"Change '{name}' is not in the plan.");

        var sourceDir = Path.Combine(dir, ProjectPaths.ChangesFolder, name);
        var deployPath = Path.Combine(sourceDir, ProjectPaths.DeployScript);
        // The source change must still have its deploy script on disk; it is both the new deploy
        // and the body of the new revert.
        if (!File.Exists(deployPath)) throw new MigrationException($"{ProjectPaths.ChangesFolder}/{name}/{ProjectPaths.DeployScript} does not exist.");

        // Revision suffix, skipping names already taken: name-v2, name-v3, ..
        if (newName is null)
            newName = NextRevisionName(name, n => plan.IndexOf(n) >= 0 || Directory.Exists(Path.Combine(dir, ProjectPaths.ChangesFolder, n)));
        // A user-supplied name gets the same validation and collision checks as a generated one.
        if (!PlanFile.IsValidName(newName)) throw new MigrationException($"Invalid change name '{newName}'. Use letters, digits, '-', '_' or '.'.");
        if (plan.IndexOf(newName) >= 0 || Directory.Exists(Path.Combine(dir, ProjectPaths.ChangesFolder, newName)))
            throw new MigrationException($"Change '{newName}' already exists.");

        // The old deploy script is read through ContentHasher.ReadNormalized and written unchanged
        // as the new deploy script.
        var body = ContentHasher.ReadNormalized(deployPath);
        var targetDir = Path.Combine(dir, ProjectPaths.ChangesFolder, newName);
        Directory.CreateDirectory(targetDir);
        File.WriteAllText(Path.Combine(targetDir, ProjectPaths.DeployScript), body, Utf8NoBom);
        // The revert is two comment lines, a blank line and the old deploy body, so reverting the
        // new change runs the old deploy again.
        File.WriteAllText(Path.Combine(targetDir, ProjectPaths.RevertScript),
            provider.FormatComment($"Revert {newName}: restore what {name} deployed.") + "\n" +
            provider.FormatComment($"Copied from {ProjectPaths.ChangesFolder}/{name}/{ProjectPaths.DeployScript}; edit it if that script cannot simply be run again.") + "\n\n" + body, Utf8NoBom);
        var sourceVerify = Path.Combine(sourceDir, ProjectPaths.VerifyScript);
        // verify.sql is copied only if the source has one; the target folder was just created, so
        // the copy cannot collide.
        if (File.Exists(sourceVerify)) File.Copy(sourceVerify, Path.Combine(targetDir, ProjectPaths.VerifyScript));

        // Carry the source's !notx flag.
        var source = plan.Changes[index];
        var author = Environment.GetEnvironmentVariable("BSM_AUTHOR") ?? Environment.UserName.Replace(' ', '_');
        // The new change requires only the old one and keeps only the NoTransaction bit of its
        // flags, so an irreversible source does not make the rework irreversible.
        AppendLine(planPath, PlanFile.FormatChange(new PlanChange(newName, new[] { name }, source.Flags & ChangeFlags.NoTransaction, DateTimeOffset.UtcNow, author, note ?? $"rework of {name}", 0)));

        g.Out.Success($"added {newName} (rework of {name})");
        g.Out.Info($"  {ProjectPaths.ChangesFolder}/{newName}/{ProjectPaths.DeployScript}   copy of {name}'s deploy script: edit this");
        g.Out.Info($"  {ProjectPaths.ChangesFolder}/{newName}/{ProjectPaths.RevertScript}   restores {name}'s version");
        if (File.Exists(sourceVerify)) g.Out.Info($"  {ProjectPaths.ChangesFolder}/{newName}/{ProjectPaths.VerifyScript}");
        g.Out.Muted($"leave {ProjectPaths.ChangesFolder}/{name}/ as it was deployed. If you already edited it, move those edits here and restore it (e.g. git checkout -- {ProjectPaths.ChangesFolder}/{name}).");
        return Ok;
    }

    /// <summary>name-v2, name-v3, ... first one nothing else takes.</summary>
    public static string NextRevisionName(string name, Func<string, bool> taken)
    {
        // "orders" becomes orders-v2; "orders-v2" becomes orders-v3; if orders-v3 is taken the
        // loop moves to orders-v4. The base group is greedy, so "a-v2-v3" continues as a-v2-v4.
        var match = Regex.Match(name, @"^(?<base>.+)-v(?<n>\d+)$");
        var basename = match.Success ? match.Groups["base"].Value : name;
        var next = match.Success ? int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture) + 1 : 2;
        while (taken($"{basename}-v{next}")) next++;
        return $"{basename}-v{next}";
    }

    public static int BundleCreate(GlobalOptions g, string? output, bool noConfig)
    {
        RequireWorkingCopy(g, "bundle create");
        var dir = Path.GetFullPath(g.ProjectDir);
        var config = BsmConfig.Load(dir);
        var provider = Providers.Resolve(config.Provider);
        // Loaded only for its head chain id, which names the default output file.
        var head = MigrationProject.Load(dir, provider.Id, environment: null, provider.Includes).HeadChainId;
        // The default file name carries the first 12 characters of the plan head, or "empty" for a
        // plan without changes.
        output ??= "bsm-bundle-" + (head is null ? "empty" : head[..12]) + ".zip";

        // Unless noConfig is set the bundle also carries bsm.yaml, so it can be deployed without a
        // local configuration.
        var manifest = ProjectBundle.Create(dir, provider.Id, output, includeConfig: !noConfig, ToolVersion, provider.Includes);
        if (g.Out.Json) { g.Out.WriteJson(new { output = Path.GetFullPath(output), manifest }); return Ok; }

        g.Out.Success($"wrote {output}");
        PrintManifest(g, manifest);
        // The hint is printed only when bsm.yaml went into the bundle.
        if (!noConfig)
            g.Out.Muted($"includes {ProjectPaths.ConfigFile}; keep secrets out of it (use ${{env:NAME}} or ${{file:path}}), or bundle with --no-config.");
        return Ok;
    }

    public static int BundleVerify(GlobalOptions g, string path)
    {
        // The manifest and the verified message are printed only after ProjectBundle.Verify
        // returns.
        var manifest = ProjectBundle.Verify(path);
        if (g.Out.Json) { g.Out.WriteJson(new { ok = true, manifest }); return Ok; }
        PrintManifest(g, manifest);
        g.Out.Success("bundle verified: every file matches its hash.");
        return Ok;
    }

    private static void PrintManifest(GlobalOptions g, BundleManifest manifest)
    {
        // Prints the bundle's content hash, provider, plan head, counts and the tool version that
        // made it.
        g.Out.Line("bundle", manifest.ContentHash);
        g.Out.Line("provider", manifest.Provider);
        g.Out.Line("plan head", manifest.PlanHead ?? "(empty)");
        g.Out.Line("contents", $"{manifest.Changes} change(s), {manifest.Repeatables} repeatable(s), {manifest.Files.Count} file(s){(manifest.IncludesConfig ? ", bsm.yaml" : string.Empty)}");
        g.Out.Line("made by", "Badger SQL Migrate " + manifest.ToolVersion);
    }

    /// <summary>
    /// Three modes: --script writes a script that turns this database into --against; without
    /// --against the live schema is compared with the schema recorded at the last deploy; with it
    /// two live databases are compared.
    /// </summary>
    public static async Task<int> DiffSchema(GlobalOptions g, string? against, bool exitCode, string? scriptPath, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        if (scriptPath is not null)
        {
            // A script needs a target to turn this database into, so --script without --against is
            // rejected.
            if (against is null) throw new MigrationException("--script needs --against <environment>: it scripts what turns this database into that one.");
            var scripter = ctx.Provider.Scripter ?? throw new MigrationException($"{ctx.Provider.DisplayName} cannot script schema differences.");
            // The second connection resolves the --against environment from bsm.yaml; the
            // connection string is cleared so a --connection-string meant for the first database
            // is not reused.
            await using var target = await Connect(g with { Environment = against, ConnectionString = null }, ct);
            // Only the default exclusions apply here, and the scripter turns the first session's
            // schema into the second's.
            var script = await scripter.ScriptAsync(ctx.Session, target.Session, new SchemaScriptOptions { StateSchema = ctx.Environment.StateSchema, Exclude = DefaultScriptExclusions }, ct);
            var text = new StringBuilder();
            text.Append(ctx.Provider.FormatComment($"Turns {ctx.Environment.Name} ({ctx.Session.Description}) into {target.Environment.Name} ({target.Session.Description}). Generated by Badger SQL Migrate {ToolVersion}; review before running.")).Append('\n');
            foreach (var line in script.Summary) text.Append(ctx.Provider.FormatComment("  " + line)).Append('\n');
            foreach (var warning in script.Warnings) { text.Append(ctx.Provider.FormatComment("WARNING: " + warning)).Append('\n'); g.Out.Warn(warning); }
            // The header comments, a blank line, then the deploy SQL.
            await File.WriteAllTextAsync(scriptPath, text+"\n"+script.Deploy, Utf8NoBom, ct);
            g.Out.Success($"wrote {scriptPath}: {script.Summary.Count} difference(s){(script.DataLoss ? ", with data loss" : string.Empty)}.");
            // The difference count comes from the script summary in this mode.
            return exitCode && script.Summary.Count > 0 ? NotUpToDate : Ok;
        }

        string leftLabel, rightLabel, leftDump, rightDump;
        if (against is null)
        {
            // Without --against the left side is the schema recorded at the last deploy; if none
            // was recorded the command fails with a hint.
            var recorded = await ctx.Engine.GetRecordedSchemaAsync(ct)
                ?? throw new MigrationException($"No schema has been recorded for '{ctx.Environment.Name}' yet (bsm records it after each deploy). Use --against <environment> to compare two databases.");
            leftDump = recorded.Dump;
            leftLabel = $"{ctx.Environment.Name} as recorded {recorded.CapturedAtUtc:yyyy-MM-dd HH:mm}Z";
            // Dump text changes between versions; show that instead of a wall of noise.
            if (await ctx.Engine.RecordedWithOtherSchemaFormatAsync(ct))
                g.Out.Warn("the recorded schema was captured by an older version of bsm with a different format; some differences may only be format (e.g. system-versioned tables, partitions).");
            // The right side is captured live now, so differences read as changes made since the
            // recorded deploy.
            rightDump = await ctx.Engine.CaptureSchemaAsync(ct);
            rightLabel = ctx.Environment.Name + " live";
        }
        else
        {
            // Disposed when this block ends; both dumps are captured before that.
            await using var other = await Connect(g with { Environment = against, ConnectionString = null }, ct);
            leftDump = await ctx.Engine.CaptureSchemaAsync(ct);
            leftLabel = $"{ctx.Environment.Name} ({ctx.Session.Description})";
            rightDump = await other.Engine.CaptureSchemaAsync(ct);
            rightLabel = $"{other.Environment.Name} ({other.Session.Description})";
        }

        // Both dumps are parsed with the first connection's provider and compared object by
        // object.
        var differences = SchemaDiff.Compare(ctx.Provider.Schema.Parse(leftDump), ctx.Provider.Schema.Parse(rightDump));
        if (g.Out.Json)
        {
            g.Out.WriteJson(new
            {
                left = leftLabel,
                right = rightLabel,
                leftHash = ContentHasher.Hash(leftDump),
                rightHash = ContentHasher.Hash(rightDump),
                identical = differences.Count == 0,
                differences = differences.Select(d => new { kind = d.Kind.ToString().ToLowerInvariant(), d.Key, d.Left, d.Right }),
            });
        }
        else
        {
            g.Out.Line("-", leftLabel);
            g.Out.Line("+", rightLabel);
            foreach (var difference in differences)
            {
                switch (difference.Kind)
                {
                    case SchemaDifferenceKind.Added: Console.WriteLine(g.Out.Paint("+", "\x1b[32m") + " " + difference.Key); break;
                    case SchemaDifferenceKind.Removed: Console.WriteLine(g.Out.Paint("-", "\x1b[31m") + " " + difference.Key); break;
                    default:
                        Console.WriteLine(g.Out.Paint("~", "\x1b[33m") + " " + difference.Key);
                        // Changed objects show a line diff of their left and right definitions.
                        foreach (var (marker, text) in SchemaDiff.Lines(difference.Left!, difference.Right!))
                        {
                            var color = marker switch { '+' => "\x1b[32m", '-' => "\x1b[31m", _ => "\x1b[90m" };
                            Console.WriteLine("    " + g.Out.Paint($"{marker} {text}", color));
                        }
                        break;
                }
            }
            // Identical schemas print the short hash of the right dump as the fingerprint.
            if (differences.Count == 0) g.Out.Success("schemas are identical (fingerprint " + Short(ContentHasher.Hash(rightDump)) + ").");
            else g.Out.Info($"{differences.Count(d => d.Kind == SchemaDifferenceKind.Added)} added, {differences.Count(d => d.Kind == SchemaDifferenceKind.Removed)} removed, {differences.Count(d => d.Kind == SchemaDifferenceKind.Changed)} changed.");
        }
        return exitCode && differences.Count > 0 ? NotUpToDate : Ok;
    }

    public static async Task<int> Rebase(GlobalOptions g, string to, bool yes, bool allowVariableDrift, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        // The dry run reports what the revert to the target would undo, for the question and the
        // final counts.
        var preview = await ctx.Engine.RevertAsync(new RevertOptions { To = to, DryRun = true }, ct);
        // When nothing needs reverting no confirmation is asked and only the deploy runs.
        if (preview.Reverted.Count > 0)
        {
            Confirm(g, yes, ctx.Environment, $"Revert {preview.Reverted.Count} change(s) from '{ctx.Environment.Name}' ({ctx.Session.Description}) and redeploy?");
            await ctx.Engine.RevertAsync(new RevertOptions { To = to, AllowVariableDrift = allowVariableDrift }, ct);
        }
        // Default deploy options deploy the whole plan, so the database ends up at the plan head.
        var deployed = await ctx.Engine.DeployAsync(new DeployOptions(), ct);
        // The reverted count comes from the preview, which is also what the confirmation listed.
        g.Out.Success($"rebased: reverted {preview.Reverted.Count}, deployed {deployed.Deployed.Count}.");
        return Ok;
    }

    public static async Task<int> Verify(GlobalOptions g, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        var result = await ctx.Engine.VerifyAsync(ct);
        if (g.Out.Json)
        {
            g.Out.WriteJson(new { ok = result.Ok, certified = result.Status.Certified, databaseHead = result.Status.DatabaseHeadChainId, recordedFingerprint = result.RecordedFingerprint, liveFingerprint = result.LiveFingerprint, problems = result.Problems });
        }
        else
        {
            g.Out.Line("database head", Short(result.Status.DatabaseHeadChainId));
            g.Out.Line("certified", result.Status.Certified ? "yes" : "no");
            // Shows the live fingerprint and either "matches last deploy" or the recorded
            // fingerprint when the schema drifted; without a fingerprint it prints n/a.
            g.Out.Line("schema", result.LiveFingerprint is null ? "n/a" : Short(result.LiveFingerprint) + (result.Drifted ? $" (recorded {Short(result.RecordedFingerprint)})" : " (matches last deploy)"));
            foreach (var problem in result.Problems) g.Out.Error(problem);
            if (result.Ok) g.Out.Success("verified.");
        }
        // The exit code follows result.Ok.
        return result.Ok ? Ok : Failed;
    }

    public static async Task<int> Log(GlobalOptions g, int limit, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        var events = await ctx.Engine.LogAsync(limit, ct);
        if (g.Out.Json) { g.Out.WriteJson(events); return Ok; }
        foreach (var entry in events)
        {
            // Each event kind gets its own color escape, with revert and fail set apart from the
            // rest.
            var color = entry.Kind switch { MigrationEventKind.Revert => "\x1b[33m", MigrationEventKind.Fail => "\x1b[31m", _ => "\x1b[32m" };
            // Line endings in a message become spaces so each event stays on one line.
            Console.WriteLine($"{entry.AtUtc:yyyy-MM-dd HH:mm:ss}Z  {g.Out.Paint(entry.Kind.ToString().ToLowerInvariant(),color),-12} {entry.Name,-40} {entry.Actor}@{entry.Host}" + (entry.Message is null ? string.Empty : "  " + entry.Message.ReplaceLineEndings(" ")));
        }
        return Ok;
    }

    public static async Task<int> Baseline(GlobalOptions g, string? to, string? from, string? journal, bool skipChecksums, bool yes, CancellationToken ct)
    {
        // Exactly one of --to and --from must be given; both or neither is rejected.
        if ((to is null) == (from is null))
            throw new MigrationException("Pass --to <change|@tag>, or --from flyway|dbup|grate to read what the database already has from that tool's journal.");

        await using var ctx = await Connect(g, ct);
        IReadOnlyList<string> imported = Array.Empty<string>();
        if (from is not null)
        {
            // --journal may name "schema.table" or just a table; otherwise the tool's own default
            // table is used.
            var (schema, table) = SplitTable(journal, from, ctx.Provider.DefaultSchema);
            // Loaded with this environment's name so journal rows can be matched against the same
            // changes and repeatables a deploy would use.
            var project = MigrationProject.Load(Open(g).ProjectDir, ctx.Provider.Id, ctx.Environment.Name, ctx.Provider.Includes);
            // Renders a repeatable with this environment's variables; passed to the helpers that
            // work out which repeatables the tool already applied.
            string RenderRepeatable(RepeatableScript r) => ctx.Engine.Render(r.Name, ScriptKinds.Repeatable, r.Script, null).Text;
            switch (from.ToLowerInvariant())
            {
                case "flyway":
                {
                    var rows = await ForeignJournal.ReadFlywayAsync(ctx.Session, ctx.Provider, schema, table, ct);
                    // Checksum comparison is on unless --skip-checksums is given.
                    to = ForeignJournal.FlywayTarget(project, rows, !skipChecksums);
                    imported = ForeignJournal.FlywayRepeatables(project, rows, RenderRepeatable);
                    break;
                }
                case "dbup":
                    // Only the last applied change is worked out from DbUp's journal; no checksums
                    // or repeatables are involved.
                    to = ForeignJournal.DbUpTarget(project, await ForeignJournal.ReadDbUpAsync(ctx.Session, ctx.Provider, schema, table, ct));
                    break;
                case "sqitch":
                    to = ForeignJournal.SqitchTarget(project, await ForeignJournal.ReadSqitchAsync(ctx.Session, ctx.Provider, schema, table, ct), !skipChecksums);
                    break;
                // grate and RoundhousE share one journal format; checksums are compared against
                // each change's deploy script rendered for this environment, or skipped when the
                // function is null.
                case "grate":
                case "roundhouse":
                {
                    var rows = await ForeignJournal.ReadGrateAsync(ctx.Session, ctx.Provider, schema, table, ct);
                    to = ForeignJournal.GrateTarget(project, rows, skipChecksums ? null : new Func<MigrationChange, string>(c => ctx.Engine.Render(c.Name, ScriptKinds.Deploy, c.DeployScript, c.ScriptHash).Text));
                    imported = ForeignJournal.GrateRepeatables(project, rows, RenderRepeatable);
                    break;
                }
                default:
                    throw new MigrationException("--from must be flyway, dbup, grate, roundhouse or sqitch.");
            }

            // A null target means the tool applied none of the imported changes, so there is
            // nothing to record.
            if (to is null)
            {
                g.Out.Success($"{from} has not applied any of the imported changes to this database; nothing to baseline. Use 'bsm deploy'.");
                return Ok;
            }
            g.Out.Info($"{from} journal {schema}.{table}: applied up to and including '{to}'.");
        }

        // Not a deploy question, so Confirm asks in every environment unless --yes is given.
        Confirm(g, yes, ctx.Environment, $"Record changes up to '{to}' as already applied on '{ctx.Environment.Name}' ({ctx.Session.Description}) without running them?");
        var recorded = await ctx.Engine.BaselineAsync(to, ct);
        g.Out.Success($"baselined {recorded.Count} change(s).");

        if (from is not null)
        {
            // Deploy re-runs any repeatable whose hash is unrecorded, so record those the tool
            // already applied with the same text.
            var alreadyDeployed = await ctx.Engine.BaselineRepeatablesAsync(new HashSet<string>(imported, StringComparer.Ordinal), ct);
            if (alreadyDeployed.Count > 0)
                g.Out.Success($"recorded {alreadyDeployed.Count} repeatable(s) {from} already applied with the same text: {string.Join(", ", alreadyDeployed)}.");
            g.Out.Info($"the next 'bsm deploy' applies later changes and any other repeatables. {from}'s own journal table is left in place; drop it when you no longer need it.");
        }
        return Ok;
    }

    // ------------------------------------------------------------------
    // environment and sign-in commands
    // ------------------------------------------------------------------

    public static async Task<int> Doctor(GlobalOptions g, CancellationToken ct)
    {
        // Configuration is resolved and validated without a connection first, so config problems
        // are reported without connecting.
        var workspace = Open(g);
        var config = BsmConfig.Load(workspace.ConfigDir);
        var provider = Providers.Resolve(config.Provider);
        var environment = config.ResolveEnvironment(g.Environment, g.ConnectionString);

        g.Out.Line("provider", provider.DisplayName);
        g.Out.Line("environment", environment.Name + (environment.Protected ? " (protected)" : string.Empty));
        // With no explicit authentication the connection string decides it.
        g.Out.Line("auth", environment.Authentication?.ToString() ?? "(from connection string)");
        var configProblems = provider.ValidateEnvironment(environment);
        foreach (var problem in configProblems) g.Out.Error(problem);
        if (configProblems.Count > 0) return Failed;

        // Kerberos outside Windows reads a credential cache: KRB5CCNAME if set, otherwise the
        // default one.
        if (environment.Authentication == AuthenticationKind.EntraKerberos && !OperatingSystem.IsWindows())
        {
            var cachePath = Environment.GetEnvironmentVariable("KRB5CCNAME");
            g.Out.Line("kerberos", cachePath is not null ? $"credential cache {cachePath}" : "using default credential cache (run 'kinit user@REALM' first)");
        }

        // Fetches a token before connecting, so a sign-in failure surfaces apart from connection
        // failures; sign-in prompts go to standard error.
        var tokens = EntraTokenProvider.Create(environment.Authentication, environment.Entra, environment.Name, msg => Console.Error.WriteLine(msg));
        if (tokens is not null)
        {
            var token = await tokens.GetTokenAsync([tokens.DefaultScope], ct);
            g.Out.Line("entra token", $"ok, expires {token.ExpiresOn:yyyy-MM-dd HH:mm}Z");
        }

        // Connect repeats the resolution and validation before opening the session.
        await using var ctx = await Connect(g, ct);
        foreach (var (label, value) in await provider.DescribeAsync(ctx.Session, ct))
            g.Out.Line(label, value);

        var recordedEnvironment = await ctx.Engine.GetRecordedEnvironmentAsync(ct);
        g.Out.Line("recorded env", recordedEnvironment ?? "(not yet deployed)");
        if (recordedEnvironment is not null && recordedEnvironment != environment.Name)
            g.Out.Warn($"this database belongs to environment '{recordedEnvironment}'.");

        var status = await ctx.Engine.StatusAsync(ct);
        g.Out.Line("journal", status.Applied.Count == 0 ? "no changes deployed yet" : $"{status.Applied.Count} change(s) deployed");
        // Prints the resource actions the environment would need, as EnvStatus does, but they do
        // not change the exit code here.
        PrintResources(g, await ctx.Engine.PlanResourcesAsync(ct));
        g.Out.Success("connection ok.");
        return Ok;
    }

    public static int EnvList(GlobalOptions g)
    {
        var config = BsmConfig.Load(Open(g).ConfigDir);
        // Called only so an unknown provider id fails before anything is listed.
        Providers.Resolve(config.Provider);
        // Environments are listed in ordinal name order, each merged with what it extends so
        // inherited values show.
        var environments = config.Environments.Keys.OrderBy(n => n, StringComparer.Ordinal).Select(name =>
        {
            // The extends value is read from the unmerged entry, the other fields from the merged
            // one.
            var merged = config.Merge(name);
            return new
            {
                name,
                template = BsmConfig.IsTemplate(name),
                isDefault = name == config.DefaultEnvironment,
                extends = config.Environments[name]["extends"]?.ToString(),
                description = merged["description"]?.ToString(),
                host = merged["host"]?.ToString() ?? (merged["connectionString"] is not null ? "(connection string)" : null),
                database = merged["database"]?.ToString(),
                authentication = merged["authentication"]?.ToString(),
                @protected = merged["protected"]?.GetValueKind() switch { null or JsonValueKind.False => false, JsonValueKind.True => true, _ => throw new MigrationException($"environment '{name}': protected must be true or false.") },
                ordering = merged["ordering"]?.ToString() ?? "dependency",
            };
        }).ToList();

        // Template names are painted dim in the name column; missing host, database or
        // authentication show as '-'.
        if (g.Out.Json) { g.Out.WriteJson(environments); return Ok; }
        foreach (var env in environments)
        {
            var flags = string.Join(' ', new[] { env.isDefault ? "default" : null, env.template ? "template" : null, env.@protected ? "protected" : null, env.extends is not null ? "extends " + env.extends : null }.Where(f => f is not null));
            Console.WriteLine($"  {(env.template ? g.Out.Paint(env.name, "\x1b[90m") : env.name),-20} {env.host ?? "-",-40} {env.database ?? "-",-16} {env.authentication ?? "-",-24} {flags}");
        }
        return Ok;
    }

    public static int EnvShow(GlobalOptions g)
    {
        var workspace = Open(g);
        var config = BsmConfig.Load(workspace.ConfigDir);
        var provider = Providers.Resolve(config.Provider);
        var environment = config.ResolveEnvironment(g.Environment, g.ConnectionString);
        // The resolved environment is converted to a JsonNode so Mask can rewrite values before
        // printing.
        var json = JsonSerializer.SerializeToNode(environment, ShowJsonOptions)!;
        Mask(json);
        Console.WriteLine(json.ToJsonString(ShowJsonOptions));
        // Validation problems are printed after the JSON, and the command still returns Ok.
        foreach (var problem in provider.ValidateEnvironment(environment))
            g.Out.Error(problem);
        return Ok;
    }

    public static async Task<int> EnvStatus(GlobalOptions g, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        var recorded = await ctx.Engine.GetRecordedEnvironmentAsync(ct);
        var actions = await ctx.Engine.PlanResourcesAsync(ct);
        if (g.Out.Json) { g.Out.WriteJson(new { environment = ctx.Environment.Name, recordedEnvironment = recorded, actions = actions.Select(a => new { type = a.Kind.ToString().ToLowerInvariant(), resourceType = a.ResourceType, name = a.Name, description = a.Description }) }); return Ok; }
        g.Out.Line("environment", ctx.Environment.Name);
        g.Out.Line("recorded env", recorded ?? "(not yet deployed)");
        g.Out.Line("target", ctx.Session.Description);
        PrintResources(g, actions);
        // Returns Failed when any action needs a refresh; other pending actions still return Ok.
        return actions.Any(a => a.Kind == ResourceActionKind.Refresh) ? Failed : Ok;
    }

    public static async Task<int> EnvProvision(GlobalOptions g, bool dryRun, bool allowDestructive, bool yes, CancellationToken ct)
    {
        await using var ctx = await Connect(g, ct);
        // Only creates, plus deletes when allowDestructive is set (&& binds before ||); this list
        // is used only for the confirmation, while ProvisionAsync receives the flags itself.
        var actions = (await ctx.Engine.PlanResourcesAsync(ct)).Where(a => a.Kind == ResourceActionKind.Create || allowDestructive && a.Kind == ResourceActionKind.Delete).ToList();
        if (!dryRun && actions.Count > 0)
        {
            var destructive = actions.Count(a => a.Kind == ResourceActionKind.Delete);
            // Asks when anything is destructive or the environment is protected; destructive work
            // forces typed confirmation.
            if (destructive > 0 || ctx.Environment.Protected) Confirm(g, yes, ctx.Environment, $"Apply {actions.Count} resource change(s) to '{ctx.Environment.Name}'{(destructive > 0 ? $", {destructive} destructive": string.Empty)}?", destructive > 0);
        }
        var applied = await ctx.Engine.ProvisionAsync(dryRun, allowDestructive, ct);
        g.Out.Success(applied.Count == 0 ? "environment resources are up to date." : $"{(dryRun ? "would apply" : "applied")} {applied.Count} resource change(s).");
        return Ok;
    }

    /// <summary>Forget cached Entra sign-ins so the next run authenticates again.</summary>
    public static int AuthClear(GlobalOptions g)
    {
        // Returns the number of saved sign-ins removed, which is reported as is.
        var removed = EntraTokenProvider.ClearSavedSignIns();
        g.Out.Success($"forgot {removed} saved Entra sign-in(s). Cached tokens are no longer used; the next run signs in again.");
        return Ok;
    }

    private static void PrintResources(GlobalOptions g, IReadOnlyList<ResourceAction> actions)
    {
        foreach (var action in actions)
        {
            // Each action kind gets its own mark and color escape; kinds without a case show as
            // 'i'.
            var (mark, color) = action.Kind switch { ResourceActionKind.NoChange => ("=", "\x1b[32m"), ResourceActionKind.Create => ("+", "\x1b[33m"), ResourceActionKind.Delete => ("-", "\x1b[31m"), ResourceActionKind.Refresh => ("!", "\x1b[31m"), _ => ("i", "\x1b[90m") };
            Console.WriteLine($"  {g.Out.Paint(mark, color)} {action.ResourceType} {action.Name}: {action.Description}");
        }
    }

    /// <summary>
    /// Walks the JSON tree and rewrites secret values in place before it is printed.
    /// </summary>
    private static void Mask(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied to a list first, because assigning obj[key] while enumerating the
            // object would change it.
            foreach (var key in obj.Select(kv => kv.Key).ToList())
            {
                var lower = key.ToLowerInvariant();
                // Secret-valued properties; connection strings have their password masked separately.
                if (obj[key] is JsonValue && (lower.EndsWith("password", StringComparison.Ordinal) || lower.EndsWith("secret", StringComparison.Ordinal) || lower.EndsWith("accesstoken", StringComparison.Ordinal) || lower.EndsWith("passphrase", StringComparison.Ordinal))) { obj[key] = "********"; continue; }
                // Replaces the value after password= or pwd= up to the next ';' and keeps the
                // key's case: "Pwd = abc;Host=x" becomes "Pwd=********;Host=x".
                if (lower == "connectionstring" && obj[key]?.ToString() is { } cs) { obj[key] = Regex.Replace(cs, @"(?i)(password|pwd)\s*=\s*[^;]*", "$1=********"); continue; }
                Mask(obj[key]);
            }
        }
        else if (node is JsonArray arr) foreach (var item in arr) Mask(item);
    }

    // ------------------------------------------------------------------
    // Context loading
    // ------------------------------------------------------------------

    private static (MigrationProject Project, IDatabaseProvider Provider) LoadProject(GlobalOptions g)
    {
        // Loads the project without an environment name; used by commands that need no
        // environment.
        var workspace = Open(g);
        var config = BsmConfig.Load(workspace.ConfigDir);
        var provider = Providers.Resolve(config.Provider);
        return (MigrationProject.Load(workspace.ProjectDir, provider.Id, environment: null, provider.Includes), provider);
    }

    /// <summary>Where this command reads from or writes to.</summary>
    private static Workspace Open(GlobalOptions g)
    {
        // Without --bundle the working folder serves as project, config and base folder.
        var cwd = Path.GetFullPath(g.ProjectDir);
        if (g.Bundle is null) return new Workspace(cwd, cwd, cwd);

        var bundlePath = Path.GetFullPath(g.Bundle);
        // Keyed by full path, so a second Open for the same bundle in one run reuses the first
        // extraction.
        if (OpenedBundles.TryGetValue(bundlePath, out var existing)) return existing;

        // A fresh temporary folder per bundle, removed when the process exits; IO and access
        // errors during removal are ignored.
        var extracted = Path.Combine(Path.GetTempPath(), "bsm-bundle-" + Guid.NewGuid().ToString("N"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(extracted, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } };

        // The include resolver lets the extraction use the bundle's own provider id.
        var manifest = ProjectBundle.Extract(bundlePath, extracted, id => Providers.Resolve(id).Includes);
        // A bundle without bsm.yaml needs one in the working folder; otherwise no command could
        // resolve an environment.
        if (!manifest.IncludesConfig && !File.Exists(Path.Combine(cwd, ProjectPaths.ConfigFile)))
            throw new MigrationException($"The bundle has no {ProjectPaths.ConfigFile} and there is none in '{cwd}'. Pass --project <dir with {ProjectPaths.ConfigFile}>.");

        g.Out.Muted($"bundle {Short(manifest.ContentHash)}: {manifest.Changes} change(s), plan head {Short(manifest.PlanHead)}, verified");
        // Scripts come from the extracted folder; config from the bundle when it carries bsm.yaml,
        // otherwise from the working folder; relative paths stay based on the working folder.
        var workspace = new Workspace(extracted, manifest.IncludesConfig ? extracted : cwd, cwd, manifest);
        OpenedBundles[bundlePath] = workspace;
        return workspace;
    }

    // Writing into the extracted folder would be lost, and into the bundle file is never wanted.
    private static void RequireWorkingCopy(GlobalOptions g, string command)
    {
        if (g.Bundle is not null) throw new MigrationException($"'bsm {command}' changes project files and cannot be used with --bundle.");
    }

    /// <summary>
    /// Owns the session and any tunnel for one command: disposal closes the session before the
    /// tunnel, since the session may run over the tunnel. Context and Config are set by Connect;
    /// Context is reused by AddFromDiff for the shadow database.
    /// </summary>
    private sealed record ConnectedContext(DeploymentEnvironment Environment, IDatabaseProvider Provider, IDatabaseSession Session, MigrationEngine Engine, SshTunnel? Tunnel) : IAsyncDisposable
    {
        public SessionContext Context { get; init; } = SessionContext.Empty;
        public BsmConfig Config { get; init; } = null!;
        public async ValueTask DisposeAsync()
        {
            await Session.DisposeAsync();
            Tunnel?.Dispose();
        }
    }

    private static async Task<ConnectedContext> Connect(GlobalOptions g, CancellationToken ct)
    {
        // Order matters: workspace, config, provider, environment and its validation come before
        // any network activity, and the tunnel is prepared before the session opens through it.
        var workspace = Open(g);
        var projectDir = workspace.ProjectDir;
        var config = BsmConfig.Load(workspace.ConfigDir);
        var provider = Providers.Resolve(config.Provider);
        var environment = config.ResolveEnvironment(g.Environment, g.ConnectionString);
        var configProblems = provider.ValidateEnvironment(environment);
        // All validation problems are joined into one error, one per line.
        if (configProblems.Count > 0) throw new MigrationException(string.Join("\n", configProblems));

        var project = MigrationProject.Load(projectDir, provider.Id, environment.Name, provider.Includes);
        // Relative paths in the environment resolve against the workspace's base folder, which
        // stays the working folder under --bundle.
        var (context, tunnel) = Prepare(g, provider, environment, workspace.BaseDir);
        try
        {
            var session = await provider.OpenSessionAsync(environment, context, ct);
            var engine = new MigrationEngine(project, provider, environment, session, Actor.Current(ToolVersion), g.Out, ParseVariables(g.Variables))
            { AllowEnvironmentMismatch = g.ClaimEnvironment, Preprocessing = config.Preprocessor };
            return new ConnectedContext(environment, provider, session, engine, tunnel) { Context = context, Config = config };
        }
        catch
        {
            // A failed connection closes the tunnel before the exception continues upward.
            tunnel?.Dispose();
            throw;
        }
    }

    /// <summary>Tunnel and token provider for this environment, before any of its work reads from the database.</summary>
    private static (SessionContext Context, SshTunnel? Tunnel) Prepare(GlobalOptions g, IDatabaseProvider provider, DeploymentEnvironment environment, string baseDir)
    {
        SshTunnel? tunnel = null;
        if (environment.Ssh is not null)
        {
            // The tunnel connects to the endpoint the provider derives from the environment; its
            // warnings go through the command's output.
            tunnel = SshTunnel.Open(environment.Ssh, provider.ResolveEndpoint(environment), g.Out.Warn);
            g.Out.Detail($"ssh tunnel {environment.Ssh.User}@{environment.Ssh.Host} -> {tunnel.LocalEndpoint.Host}:{tunnel.LocalEndpoint.Port}");
        }

        // Sign-in prompts are written to standard error, apart from the command output on standard
        // output.
        Action<string> prompt = message => Console.Error.WriteLine(message);
        return (new SessionContext
        {
            EndpointOverride = tunnel?.LocalEndpoint,
            Tokens = EntraTokenProvider.Create(environment.Authentication, environment.Entra, environment.Name, prompt),
            // Key vault access signs in separately, cached under its own name for this environment.
            CreateTokenProvider = (kind, options) => EntraTokenProvider.Create(kind, options, environment.Name + ":keyvault", prompt),
            Warn = g.Out.Warn,
            BaseDirectory = baseDir,
        }, tunnel);
    }

    /// <summary>Where a foreign journal lives, defaulting to the tool's own table.</summary>
    private static (string Schema, string Table) SplitTable(string? journal, string tool, string defaultSchema)
    {
        // Default journal location per tool; any other value, including flyway, falls back to the
        // provider's default schema and flyway_schema_history.
        var (defSchema, defTable) = tool.ToLowerInvariant() switch
        {
            "dbup" => (defaultSchema, "SchemaVersions"),
            "grate" => ("grate", "ScriptsRun"),
            "roundhouse" => ("RoundhousE", "ScriptsRun"),
            "sqitch" => ("sqitch", "changes"),
            _ => (defaultSchema, "flyway_schema_history"),
        };
        if (string.IsNullOrWhiteSpace(journal)) return (defSchema, defTable);
        var index = journal.LastIndexOf('.');
        // Splits at the last dot: "audit.flyway_history" gives audit and flyway_history, "a.b.c"
        // gives a.b and c, and a name without a dot keeps the tool's default schema.
        return index >= 0 ? (journal[..index], journal[(index + 1)..]) : (defSchema, journal);
    }

    private static Dictionary<string, string> ParseVariables(string[] values)
    {
        // Names compare case-insensitively and a repeated name keeps the last value.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            // Split at the first '=', so "conn=a=b" sets conn to "a=b" and "x=" sets x to an empty
            // string.
            var index = value.IndexOf('=', StringComparison.Ordinal);
            // No '=' or an empty name before it is rejected.
            if (index <= 0) throw new MigrationException($"--var expects name=value, got '{value}'.");
            dict[value[..index]] = value[(index + 1)..];
        }
        return dict;
    }

    private static void Confirm(GlobalOptions g, bool yes, DeploymentEnvironment environment, string question, bool force = false)
    {
        // Deploy is the ordinary operation and needs no confirmation outside a protected environment;
        // other operations always ask unless --yes is given.
        var requireTyping = environment.Protected || force;
        // The Deploy exemption is decided from the question text, so a caller whose question
        // starts with "Deploy" skips asking in unprotected environments; every other question
        // asks.
        if (yes || (!requireTyping && question.StartsWith("Deploy", StringComparison.Ordinal))) return;
        // Without a terminal to answer, or in JSON mode, the only way through is --yes.
        if (Console.IsInputRedirected || g.Out.Json)
            throw new MigrationException(question + " Pass --yes to confirm in non-interactive runs.");

        if (requireTyping)
        {
            // Something that is unlikely to have been typed by accident.
            Console.Write(question + "\nType the environment name (" + environment.Name + ") to continue: ");
            // The typed name must match exactly after trimming, case included; any other answer
            // aborts.
            if (!string.Equals(Console.ReadLine()?.Trim(), environment.Name, StringComparison.Ordinal)) throw new MigrationException("aborted.");
            return;
        }

        Console.Write(question + " [y/N] ");
        var answer = Console.ReadLine()?.Trim();
        // Only y or yes, in any case, continues; an empty answer aborts.
        if (!string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase) && !string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
            throw new MigrationException("aborted.");
    }

    /// <summary>
    /// Every file this class writes is UTF-8 without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private static void AppendLine(string path, string line)
    {
        // A missing file counts as empty and gets no leading newline.
        var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        // A hand-edited file may lack the final newline; without it this line would join the previous
        // one and become part of that entry's comment.
        var separator = existing.Length > 0 && !existing.EndsWith('\n') ? "\n" : string.Empty;
        // With existing text "a\nb" the appended text is "\n" plus the line plus "\n".
        File.AppendAllText(path, separator + line + "\n", Utf8NoBom);
    }

    private static void WriteIfMissing(string path, string content)
    {
        // Line endings are normalized to '\n' before writing; an existing file is never
        // overwritten.
        if (!File.Exists(path)) File.WriteAllText(path, content.ReplaceLineEndings("\n"), Utf8NoBom);
    }

    // A .gitattributes union merge for the plan: written by bsm init, updated by bsm import
    private static void WriteGitAttributes(string dir)
    {
        // Only the plan line is looked for: if it is present nothing is added, including the *.sql
        // eol rule.
        const string Line = ProjectPaths.PlanFile + " merge=union";
        var path = Path.Combine(dir, ".gitattributes");
        var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        if (!existing.Contains(Line, StringComparison.Ordinal))
            File.AppendAllText(path, (existing.Length > 0 && !existing.EndsWith('\n') ? "\n" : string.Empty) + Line + "\n*.sql text eol=lf\n");
    }

    /// <summary>
    /// First 12 characters, the whole string when shorter, or "(none)" for null.
    /// </summary>
    private static string Short(string? hash) => hash is null ? "(none)" : hash[..Math.Min(12, hash.Length)];

    /// <summary>
    /// The provider id is written into the template; it documents $(Name) variable references and
    /// shows Entra and per-environment settings as commented examples.
    /// </summary>
    private static string SqlServerConfigTemplate(string providerId) =>
        "# Badger SQL Migrate configuration\n" +
        "provider: " + providerId + "\n" +
        "defaultEnvironment: local\n\n" +
        "# Script variables, referenced as $(Name) in scripts. Values are not part of change hashes.\n" +
        "# Environments can override them under their own 'variables:'.\n" +
        "variables: {}\n\n" +
        "environments:\n" +
        "  # Names starting with '_' are templates: other environments inherit them with 'extends'.\n" +
        "  _azure:\n" +
        "    database: MyDatabase\n" +
        "    tls: { mode: strict }\n" +
        "    authentication: entraInteractive   # browser sign-in with MFA; token cached between runs\n" +
        "    entra:\n" +
        "      tenantId: 00000000-0000-0000-0000-000000000000\n\n" +
        "  local:\n" +
        "    host: localhost\n" +
        "    port: 1433\n" +
        "    database: MyDatabase\n" +
        "    authentication: password\n" +
        "    user: sa\n" +
        "    password: ${env:BSM_LOCAL_PASSWORD}\n" +
        "    tls:\n" +
        "      mode: mandatory\n" +
        "      trustServerCertificate: true   # local development only\n\n" +
        "#  dev:\n" +
        "#    extends: _azure\n" +
        "#    host: myapp-dev.database.windows.net\n" +
        "#\n" +
        "#  prod:\n" +
        "#    extends: _azure\n" +
        "#    host: myapp-prod.database.windows.net\n" +
        "#    protected: true                  # deploy/revert require typing the environment name (or --yes)\n" +
        "#    allowRevert: false               # fix forward in production\n" +
        "#    ordering: strict                 # exact plan order; prod history is certified\n" +
        "#    authentication: entraWorkloadIdentity\n" +
        "#    connectionProperties:            # any SqlClient connection-string keyword\n" +
        "#      Connect Retry Count: 3\n" +
        "#      Command Timeout: 120\n" +
        "#    alwaysEncrypted:                 # per-environment keys; scripts use the same CEK names everywhere\n" +
        "#      columnMasterKeys:\n" +
        "#        CMK_Prod:\n" +
        "#          keyStore: AZURE_KEY_VAULT\n" +
        "#          keyPath: https://myapp-prod-kv.vault.azure.net/keys/cmk/0123456789abcdef\n" +
        "#      columnEncryptionKeys:\n" +
        "#        CEK_Customer: { columnMasterKey: CMK_Prod }";

    /// <summary>
    /// Fixed PostgreSQL template documenting {Name} variable references, with its production
    /// example commented out.
    /// </summary>
    private const string PostgreSqlConfigTemplate =
        "# Badger SQL Migrate configuration\n" +
        "provider: postgresql\n" +
        "defaultEnvironment: local\n\n" +
        "# Script variables, referenced as {Name} in scripts. Values are not part of change hashes.\n" +
        "# Environments can override them under their own 'variables:'.\n" +
        "variables: {}\n\n" +
        "environments:\n" +
        "  # Names starting with '_' are templates: other environments inherit them with 'extends'.\n" +
        "  _azure:\n" +
        "    database: mydatabase\n" +
        "    tls: { mode: strict }\n" +
        "    authentication: entraDefault       # Azure Database for PostgreSQL: Entra token as the password\n" +
        "    user: myapp-deployers              # the Entra user, group or managed identity the server knows\n\n" +
        "  local:\n" +
        "    host: localhost\n" +
        "    port: 5432\n" +
        "    database: mydatabase\n" +
        "    authentication: password\n" +
        "    user: postgres\n" +
        "    password: ${env:BSM_LOCAL_PASSWORD}\n" +
        "    tls:\n" +
        "      mode: optional                   # local development only\n\n" +
        "#  prod:\n" +
        "#    extends: _azure\n" +
        "#    host: myapp-prod.postgres.database.azure.com\n" +
        "#    protected: true                  # deploy/revert require typing the environment name (or --yes)\n" +
        "#    allowRevert: false               # fix forward in production\n" +
        "#    ordering: strict                 # exact plan order; prod history is certified\n" +
        "#    connectionProperties:            # any Npgsql connection-string keyword\n" +
        "#      Search Path: app,public\n" +
        "#      Command Timeout: 120\n";
}

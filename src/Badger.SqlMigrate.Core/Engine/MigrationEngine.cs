/*
 * Runs the write commands for one environment, along with status, verify and script generation. It
 * compares the project's plan of changes and its repeatable scripts with the journal that the
 * provider's state store keeps. Write commands first call OpenAsync, which takes the deploy lock
 * where supported, makes sure the journal exists and checks or records the environment; disposing
 * the returned handle at the end of the command releases the lock. StatusAsync matches plan
 * changes to journal rows by name, and every command starts from that view. Each unit of work goes
 * through RunAsync, and commands that changed the database finish by storing a fresh schema
 * capture, which VerifyAsync later compares against the live schema.
 */
using System.Globalization;
using System.Text;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Hashing;
using Badger.SqlMigrate.Core.Plan;
using Badger.SqlMigrate.Core.Preprocessing;
using Badger.SqlMigrate.Core.Project;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Engine;

/// <summary>Deploys, reverts, repairs and checks one environment's database against the project.</summary>
public sealed class MigrationEngine
{
    /// <summary>
    /// Keys in the state store's property table: the environment that owns the database, the last
    /// schema capture, that capture's format version, and its UTC capture time.
    /// </summary>
    private const string EnvironmentProperty = "environment";
    private const string SchemaProperty = "schema";
    private const string SchemaFormatProperty = "schema.format";
    private const string SchemaCapturedProperty = "schema.capturedAt";

    private readonly MigrationProject project;
    private readonly IDatabaseProvider provider;
    private readonly IDatabaseSession session;
    private readonly Actor actor;
    private readonly IMigrationLog log;
    private readonly IReadOnlyDictionary<string, string>? variables;
    /// <summary>
    /// Built on the first use of Preprocessor and reused afterwards, so every render by this engine
    /// goes through one instance.
    /// </summary>
    private ScriptPreprocessor? preprocessor;
    /// <summary>
    /// Set once the session's Message event feeds the log, so running OpenAsync again on the same
    /// engine does not subscribe twice and log every message twice.
    /// </summary>
    private bool listening;

    public MigrationEngine(MigrationProject project, IDatabaseProvider provider, DeploymentEnvironment environment, IDatabaseSession session, Actor actor, IMigrationLog log, IReadOnlyDictionary<string, string>? variables = null)
    {
        this.project = project;
        this.provider = provider;
        Environment = environment;
        this.session = session;
        this.actor = actor;
        this.log = log;
        this.variables = variables;
    }

    /// <summary>
    /// Read only when Preprocessor is first built, so the value set at initialization applies to
    /// every render.
    /// </summary>
    public PreprocessorOptions Preprocessing { get; init; } = new();

    /// <summary>Lets the engine work on a database recorded under another environment, and record this one.</summary>
    public bool AllowEnvironmentMismatch { get; init; }

    public DeploymentEnvironment Environment { get; }

    /// <summary>
    /// The provider resolves the database name from the environment once, when the preprocessor is
    /// created.
    /// </summary>
    public ScriptPreprocessor Preprocessor => preprocessor ??= new ScriptPreprocessor(Environment, provider.ResolveDatabaseName(Environment), actor, variables, Preprocessing);

    private IStateStore Store => provider.StateStore;

    /// <summary>
    /// Every journal read and write is scoped to the environment's state schema.
    /// </summary>
    private string Schema => Environment.StateSchema;

    /// <summary>
    /// The source name passed to the preprocessor is the repeatable's own name, or the change name
    /// followed by "/", the script kind and ".sql" for change scripts.
    /// </summary>
    public PreprocessResult Render(string name, string kind, string script, string? version) =>
        Preprocessor.Process(script, kind == ScriptKinds.Repeatable ? name : $"{name}/{kind}.sql");

    /// <summary>
    /// Repeatables are linted with no flags, and changes with their plan flags. Each diagnostic is
    /// tagged with the owning name and script kind, so DeployAsync can report where each one came
    /// from.
    /// </summary>
    public IReadOnlyList<(string Change, string Kind, LintDiagnostic Diagnostic)> Lint() =>
        project.Changes.SelectMany(LintChange)
            .Concat(project.Repeatables.SelectMany(r => provider.Linter.Lint(r.Script, new LintContext(r.Name, ScriptKinds.Repeatable, ChangeFlags.None))
                .Select(d => (r.Name, ScriptKinds.Repeatable, d))))
            .ToList();

    /// <summary>
    /// Only scripts that exist are linted, so a change with no revert or verify script yields
    /// diagnostics for its deploy script alone.
    /// </summary>
    private IEnumerable<(string Change, string Kind, LintDiagnostic Diagnostic)> LintChange(MigrationChange change) =>
        new[] { (ScriptKinds.Deploy, change.DeployScript), (ScriptKinds.Revert, change.RevertScript), (ScriptKinds.Verify, change.VerifyScript) }
            .Where(s => s.Item2 is not null)
            .SelectMany(s => provider.Linter.Lint(s.Item2!, new LintContext(change.Name, s.Item1, change.Plan.Flags)).Select(d => (change.Name, s.Item1, d)));

    public async Task<StatusResult> StatusAsync(CancellationToken cancellationToken)
    {
        // The rows are sorted by sequence so that row i can be compared with plan change i in the
        // certification test below.
        var rows = (await Store.GetChangesAsync(session, Schema, cancellationToken).ConfigureAwait(false)).OrderBy(r => r.Sequence).ToList();
        // ToDictionary throws if the journal ever holds two rows with the same name.
        var byName = rows.ToDictionary(r => r.Name, StringComparer.Ordinal);
        // A plan change is Applied when its recorded script hash equals the current one,
        // Mismatched when it is recorded with a different hash, and Pending when no row has its
        // name.
        var changes = project.Changes.Select(c => byName.TryGetValue(c.Name, out var row)
            ? new ChangeStatus(c, row.ScriptHash == c.ScriptHash ? ChangeState.Applied : ChangeState.Mismatched, row)
            : new ChangeStatus(c, ChangeState.Pending, null)).ToList();
        // Orphans are journal rows whose names the plan no longer contains.
        var orphans = rows.Where(r => project.Find(r.Name) is null).ToList();
        // Certified means the journal is an exact prefix of the plan. There are no more rows than
        // plan changes, row i has the name and chain id of plan change i, and no row was applied
        // out of order. With plan A,B,C, the rows A,B certify, but A,C do not. Because the count
        // test is evaluated first, indexing into the plan never goes past its end.
        var certified = rows.Count <= project.Changes.Count && rows.Select((r, i) =>
            r.Name == project.Changes[i].Name && r.ChainId == project.Changes[i].ChainId && !r.AppliedOutOfOrder).All(ok => ok);
        // The journal head is the chain id of the newest row by sequence, or null when the journal
        // is empty. It is returned next to the plan's head chain id so the two can be compared.
        return new StatusResult(changes, rows, orphans, rows.Count == 0 ? null : rows[^1].ChainId, project.HeadChainId) { Certified = certified };
    }

    /// <summary>
    /// Null when no environment has been recorded yet.
    /// </summary>
    public Task<string?> GetRecordedEnvironmentAsync(CancellationToken cancellationToken) =>
        Store.GetPropertyAsync(session, Schema, EnvironmentProperty, cancellationToken);

    /// <summary>
    /// Readies the database for a command that writes: the deploy lock (released on dispose), the journal and
    /// the environment check. A dry run only checks the environment and gets null.
    /// </summary>
    private async Task<IAsyncDisposable?> OpenAsync(bool dryRun, CancellationToken cancellationToken)
    {
        // A dry run takes no lock, creates no journal and records nothing; it only fails on an
        // environment mismatch.
        if (dryRun)
        {
            await CheckEnvironmentAsync(write: false, cancellationToken).ConfigureAwait(false);
            return null;
        }

        // The session keeps its own timeout unless the environment sets one.
        if (Environment.CommandTimeoutSeconds is { } seconds) session.CommandTimeout = TimeSpan.FromSeconds(seconds);
        if (!listening)
        {
            session.Message += log.Detail;
            listening = true;
        }

        // The lock is taken before the journal is created and the environment is checked, so both
        // steps already run under it. Without lock support, null is returned, which the callers'
        // await using accepts.
        var held = provider.Capabilities.SupportsDeployLock
            ? await provider.Lock.AcquireAsync(session, Schema, TimeSpan.FromSeconds(Environment.LockTimeoutSeconds), cancellationToken).ConfigureAwait(false)
            : null;
        try
        {
            await Store.EnsureCreatedAsync(session, Schema, cancellationToken).ConfigureAwait(false);
            await CheckEnvironmentAsync(write: true, cancellationToken).ConfigureAwait(false);
            return held;
        }
        catch
        {
            // If journal creation or the environment check throws, the caller never receives the
            // handle, so the lock has to be released here.
            if (held is not null) await held.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task CheckEnvironmentAsync(bool write, CancellationToken cancellationToken)
    {
        // Three outcomes follow: a match returns at once; a different recorded environment fails
        // unless AllowEnvironmentMismatch is set; and a database with no recorded environment is
        // accepted.
        var recorded = await GetRecordedEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        if (recorded == Environment.Name) return;
        if (recorded is not null && !AllowEnvironmentMismatch)
            throw new MigrationException($"This database belongs to environment '{recorded}', not '{Environment.Name}'. If it was copied from {recorded} (e.g. a restored backup), pass --claim-environment to record it as '{Environment.Name}'.");
        // In read mode nothing is recorded, even when the mismatch was allowed.
        if (!write) return;
        await Store.SetPropertyAsync(session, Schema, EnvironmentProperty, Environment.Name, cancellationToken).ConfigureAwait(false);
        // A Claim event is journaled only when another environment was recorded before. A
        // first-time recording writes the property silently.
        if (recorded is not null) await EventAsync(MigrationEventKind.Claim, Environment.Name, $"claimed from environment '{recorded}'", cancellationToken).ConfigureAwait(false);
    }

    private Task EventAsync(MigrationEventKind kind, string name, string? message, CancellationToken cancellationToken) =>
        Store.AddEventAsync(session, Schema, new MigrationEvent(kind, DateTime.UtcNow, name, actor.User, actor.Host, message), cancellationToken);

    /// <summary>Runs work in a transaction (unless told not to); a failure is rolled back and journaled as a Fail event.</summary>
    private async Task RunAsync(string name, bool transaction, Func<Task> work, CancellationToken cancellationToken)
    {
        try
        {
            // When transaction is false, the statements run without a wrapping transaction, so
            // anything that committed before a failure stays in the database.
            if (transaction) await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await work().ConfigureAwait(false);
            if (transaction) await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The rollback comes before the Fail event so that the rollback does not undo the
            // event. Both calls use CancellationToken.None so this cleanup does not depend on the
            // caller's token.
            if (session.InTransaction) await session.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await EventAsync(MigrationEventKind.Fail, name, ex.Message, CancellationToken.None).ConfigureAwait(false);
            // The change or repeatable name is added to the front of the message, and the original
            // exception is kept as the inner exception.
            throw new MigrationException($"{name}: {ex.Message}", ex);
        }
    }

    private async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
    {
        // The provider's parser splits the script into batches, and each batch is executed on its
        // own. Logging each batch first means the last detail line before a failure is the batch
        // that failed.
        foreach (var batch in provider.Parser.Split(script))
        {
            log.Detail(batch.Text);
            await session.ExecuteAsync(batch.Text, null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>A plan change index by name or @tag; null is the plan head.</summary>
    private int TargetIndex(string? to)
    {
        // Null means the last plan change. An empty plan gives -1, so loops that run from 0 up to
        // the target do nothing.
        if (to is null) return project.Changes.Count - 1;
        // A leading @ selects the first change whose tags contain the rest of the string, compared
        // ordinally: "@v1" finds the first change tagged "v1". Any other value must equal a change
        // name exactly.
        var index = to.StartsWith('@')
            ? project.Changes.ToList().FindIndex(c => c.Plan.Tags.Contains(to[1..], StringComparer.Ordinal))
            : project.Changes.ToList().FindIndex(c => c.Name == to);
        return index >= 0 ? index : throw new MigrationException($"'{to}' is not a change or @tag in the plan.");
    }

    /// <summary>
    /// An absent script hashes to null, so a script that is still absent compares equal to the null
    /// hash recorded for it.
    /// </summary>
    private static string? HashOrNull(string? script) => script is null ? null : ContentHasher.Hash(script);

    /// <summary>The journal row of a plan change as applied now.</summary>
    private AppliedChange Record(MigrationChange change, long sequence, bool outOfOrder = false, bool baselined = false) => new()
    {
        Name = change.Name,
        Sequence = sequence,
        ChainId = change.ChainId,
        ScriptHash = change.ScriptHash,
        DeployHash = ContentHasher.Hash(change.DeployScript),
        RevertHash = HashOrNull(change.RevertScript),
        VerifyHash = HashOrNull(change.VerifyScript),
        RevertScript = change.RevertScript is null ? null : Render(change.Name, ScriptKinds.Revert, change.RevertScript, change.ScriptHash).Text,
        RevertSource = change.RevertScript,
        Flags = change.Plan.Flags,
        DeployedAtUtc = DateTime.UtcNow,
        DeployedBy = actor.User,
        AppliedOutOfOrder = outOfOrder,
        Baselined = baselined,
    };

    /// <summary>Which of a change's scripts differ from the ones the journal recorded.</summary>
    private static List<string> ChangedScripts(MigrationChange change, AppliedChange row)
    {
        var scripts = new List<string>();
        // Each script's hash is compared with the one recorded for it. Mismatch itself is decided
        // by ScriptHash, so this list can be empty for a mismatched change; VerifyAsync reports
        // that case in separate wording.
        if (ContentHasher.Hash(change.DeployScript) != row.DeployHash) scripts.Add(ProjectPaths.DeployScript);
        if (HashOrNull(change.RevertScript) != row.RevertHash) scripts.Add(ProjectPaths.RevertScript);
        if (HashOrNull(change.VerifyScript) != row.VerifyHash) scripts.Add(ProjectPaths.VerifyScript);
        return scripts;
    }

    /// <summary>
    /// The next sequence is one past the highest recorded, or 1 when the journal is empty.
    /// Sequences 1, 2 and 5 give 6, so numbers freed by reverts below the maximum are never reused.
    /// </summary>
    private static long NextSequence(StatusResult status) => status.Applied.Count == 0 ? 1 : status.Applied.Max(r => r.Sequence) + 1;

    public async Task<DeployResult> DeployAsync(DeployOptions options, CancellationToken cancellationToken)
    {
        // Any project problem stops the command before the database is touched, even on a dry run.
        if (project.Problems.Count > 0)
            throw new MigrationException("The project has problems; run 'bsm plan check':\n" + string.Join("\n", project.Problems));

        // On a dry run the scope is null and no lock is held.
        await using var scope = await OpenAsync(options.DryRun, cancellationToken).ConfigureAwait(false);
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        var toRun = PlanDeploy(status, options);
        // All lint errors of the changes about to run are collected first, so a single error in
        // any of them aborts the deploy before resources, scripts or repeatables run.
        var lintErrors = toRun.SelectMany(c => LintChange(c.Change)).Where(l => l.Diagnostic.Severity == LintSeverity.Error)
            .Select(l => $"{l.Change}/{l.Kind}.sql line {l.Diagnostic.Line}: {l.Diagnostic.Message} [{l.Diagnostic.Code}]").ToList();
        if (lintErrors.Count > 0) throw new MigrationException("Nothing was deployed:\n" + string.Join("\n", lintErrors));

        if (provider.Resources is not null)
        {
            // Deploy only creates missing resources; deletions happen only through ProvisionAsync.
            var create = (await PlanResourcesAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.Kind == ResourceActionKind.Create).ToList();
            if (!options.DryRun && create.Count > 0) await ApplyResourcesAsync(create, cancellationToken).ConfigureAwait(false);
        }

        var deployed = new List<string>();
        var repeatables = new List<string>();
        // Sequences are handed out in run order, so a change run out of order gets a higher
        // sequence than rows that come later in the plan.
        var sequence = NextSequence(status);
        try
        {
            foreach (var (change, outOfOrder) in toRun)
            {
                log.Info($"{(options.DryRun ? "would deploy" : "deploying")} {change.Name}{(outOfOrder ? " (out of order)" : string.Empty)}");
                // A dry run lists the change without rendering or running anything.
                if (options.DryRun) { deployed.Add(change.Name); continue; }
                var deploy = Render(change.Name, ScriptKinds.Deploy, change.DeployScript, change.ScriptHash).Text;
                var verify = change.VerifyScript is null ? null : Render(change.Name, ScriptKinds.Verify, change.VerifyScript, change.ScriptHash).Text;
                // The row is built before the scripts run, so its deploy time is taken just before
                // execution, and its revert script is rendered now and stored with it.
                var row = Record(change, sequence++, outOfOrder);
                // Changes flagged NoTransaction run without a transaction, so a failure can leave
                // part of the deploy script applied.
                await RunAsync(change.Name, !change.Plan.Flags.HasFlag(ChangeFlags.NoTransaction), async () =>
                {
                    await ExecuteScriptAsync(deploy, cancellationToken).ConfigureAwait(false);
                    if (verify is not null) await ExecuteScriptAsync(verify, cancellationToken).ConfigureAwait(false);
                    // Inside a transaction, the journal row and Deploy event commit or roll back
                    // together with the scripts, so a failed change leaves no row.
                    await Store.AddChangeAsync(session, Schema, row, cancellationToken).ConfigureAwait(false);
                    await EventAsync(MigrationEventKind.Deploy, change.Name, null, cancellationToken).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
                deployed.Add(change.Name);
            }

            // Repeatables are processed after all changes, and each is compared with its journal
            // entry by name.
            var journal = (await Store.GetRepeatablesAsync(session, Schema, cancellationToken).ConfigureAwait(false)).ToDictionary(r => r.Name, StringComparer.Ordinal);
            foreach (var repeatable in project.Repeatables)
            {
                // The hash is taken from the rendered text, so a change in variables alone makes
                // the repeatable run again.
                var text = Render(repeatable.Name, ScriptKinds.Repeatable, repeatable.Script, null).Text;
                var hash = ContentHasher.Hash(text);
                var previous = journal.GetValueOrDefault(repeatable.Name);
                // An unchanged repeatable is skipped. One with no journal entry has a null
                // previous hash and always runs.
                if (previous?.Hash == hash) continue;
                log.Info($"{(options.DryRun ? "would apply" : "applying")} repeatable {repeatable.Name}");
                if (!options.DryRun)
                {
                    await RunAsync(repeatable.Name, true, async () =>
                    {
                        await ExecuteScriptAsync(text, cancellationToken).ConfigureAwait(false);
                        // The text that was current before is stored as the previous text; that is
                        // what RevertRepeatablesAsync restores. On a first application it is null.
                        await Store.SaveRepeatableAsync(session, Schema, new AppliedRepeatable(repeatable.Name, hash, text, previous?.Text, DateTime.UtcNow, actor.User), cancellationToken).ConfigureAwait(false);
                        await EventAsync(MigrationEventKind.Repeatable, repeatable.Name, null, cancellationToken).ConfigureAwait(false);
                    }, cancellationToken).ConfigureAwait(false);
                }
                // A dry run lists the repeatables it would apply as well.
                repeatables.Add(repeatable.Name);
            }
        }
        finally
        {
            // What committed before a failure is in the database too, so the recorded schema follows it.
            if (!options.DryRun && (deployed.Count + repeatables.Count > 0 || await Store.GetPropertyAsync(session, Schema, SchemaProperty, cancellationToken).ConfigureAwait(false) is null))
                await RecordSchemaAsync(cancellationToken).ConfigureAwait(false);
        }
        return new DeployResult(deployed, repeatables);
    }

    /// <summary>The pending changes up to the target, in plan order, each with whether it runs out of order.</summary>
    private List<(MigrationChange Change, bool OutOfOrder)> PlanDeploy(StatusResult status, DeployOptions options)
    {
        var toRun = new List<(MigrationChange, bool)>();
        // With OnlyRepeatables, no changes are planned and DeployAsync goes straight to the
        // repeatables.
        if (options.OnlyRepeatables) return toRun;
        var target = TargetIndex(options.To);
        // An ordering passed for this run takes precedence over the environment's setting.
        var ordering = options.Ordering ?? Environment.Ordering;
        // This is the index of the last plan change with a journal row, whether Applied or
        // Mismatched, or -1 when there is none.
        var lastApplied = status.Changes.ToList().FindLastIndex(c => c.State != ChangeState.Pending);
        // Orphan rows count as deployed when requirements are checked below.
        var applied = status.Changes.Where(c => c.State != ChangeState.Pending).Select(c => c.Change.Name).Concat(status.Orphans.Select(o => o.Name)).ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i <= target; i++)
        {
            var (change, state) = (status.Changes[i].Change, status.Changes[i].State);
            // A mismatched change anywhere up to the target stops the whole deploy, including
            // changes that were deployed long ago.
            if (state == ChangeState.Mismatched)
                throw new MigrationException($"'{change.Name}' was edited after deploy; use 'bsm repair {change.Name}' or 'bsm rework {change.Name}'.");
            if (state == ChangeState.Applied) continue;
            // A pending change that comes before a recorded one runs out of order. With plan A,B,C
            // and rows A,C, lastApplied is 2 and B at index 1 is out of order.
            var outOfOrder = i < lastApplied;
            if (outOfOrder)
            {
                // A recorded change must exist after index i because i is below lastApplied; its
                // name is used only in the messages.
                var later = status.Changes.Skip(i + 1).First(c => c.State != ChangeState.Pending).Change.Name;
                if (ordering == OrderingPolicy.Strict)
                    throw new MigrationException($"'{change.Name}' comes before '{later}' in the plan, which is already deployed; strict ordering does not apply changes out of order.");
                // Requirements are checked only for out-of-order changes. A name counts as met if
                // it is recorded, an orphan, or planned earlier in this same run.
                var missing = change.Plan.Requires.Where(r => !applied.Contains(r)).ToList();
                if (missing.Count > 0)
                    throw new MigrationException($"'{change.Name}' would run out of order (after '{later}') but requires {string.Join(", ", missing.Select(m => $"'{m}'"))}, which is not deployed.");
            }
            toRun.Add((change, outOfOrder));
            // Adding the change here lets later changes in the same run count on it as a
            // requirement.
            applied.Add(change.Name);
        }
        return toRun;
    }

    private async Task RecordSchemaAsync(CancellationToken cancellationToken)
    {
        // Nothing is recorded when the provider cannot capture a schema.
        if (!provider.Capabilities.SupportsSchemaFingerprint) return;
        var dump = await CaptureSchemaAsync(cancellationToken).ConfigureAwait(false);
        // The dump, its format version and its capture time are written as three separate
        // properties. The capture time is in round-trip "O" form, which GetRecordedSchemaAsync
        // parses.
        await Store.SetPropertyAsync(session, Schema, SchemaProperty, dump, cancellationToken).ConfigureAwait(false);
        await Store.SetPropertyAsync(session, Schema, SchemaFormatProperty, provider.Schema.FormatVersion.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        await Store.SetPropertyAsync(session, Schema, SchemaCapturedProperty, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> GenerateScriptAsync(string? to, CancellationToken cancellationToken)
    {
        // Generating a script only reads: there is no OpenAsync, no lock, and no journal write.
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        var target = TargetIndex(to);
        var separator = provider.FormatBatchSeparator();
        var text = new StringBuilder();
        // The header uses the provider's comment syntax and names the target, or "(empty plan)"
        // when no target is given and the plan has no changes.
        text.Append(provider.FormatComment($"Badger SQL Migrate deploy script for environment '{Environment.Name}', up to '{to ?? project.Changes.LastOrDefault()?.Name ?? "(empty plan)"}', generated {DateTime.UtcNow:yyyy-MM-dd HH:mm}Z.")).Append('\n');
        text.Append(provider.FormatComment("Running it does not record the changes in bsm's journal.")).Append('\n');
        // Only pending changes up to the target are included. Mismatched changes, repeatables and
        // verify scripts are left out.
        foreach (var change in status.Changes.Take(target + 1).Where(c => c.State == ChangeState.Pending).Select(c => c.Change))
        {
            var deploy = Render(change.Name, ScriptKinds.Deploy, change.DeployScript, change.ScriptHash).Text;
            text.Append('\n').Append(provider.FormatComment($"Change {change.Name}")).Append('\n').Append(deploy);
            // The newline makes sure the separator starts on its own line.
            if (!deploy.EndsWith('\n')) text.Append('\n');
            // Providers with an empty separator get no separator line.
            if (separator.Length > 0) text.Append(separator).Append('\n');
        }
        return text.ToString();
    }

    public async Task<RevertResult> RevertAsync(RevertOptions options, CancellationToken cancellationToken)
    {
        // When repeatables are named, only they are reverted. The AllowRevert and
        // --to/--last/--all checks do not apply to them.
        if (options.Repeatables.Count > 0) return await RevertRepeatablesAsync(options, cancellationToken).ConfigureAwait(false);
        if (!Environment.AllowRevert)
            throw new MigrationException($"Environment '{Environment.Name}' has allowRevert: false; fix forward with a new change instead.");
        // Exactly one selector is required: passing both --to and --last, or none of the three,
        // fails.
        if ((options.To is null ? 0 : 1) + (options.Last is null ? 0 : 1) + (options.All ? 1 : 0) != 1)
            throw new MigrationException("Pass one of --to, --last or --all.");

        await using var scope = await OpenAsync(options.DryRun, cancellationToken).ConfigureAwait(false);
        var rows = (await StatusAsync(cancellationToken).ConfigureAwait(false)).Applied;
        IEnumerable<AppliedChange> selected = rows;
        if (options.To is not null)
        {
            // A tag is turned into the name of a plan change. A plain name is used as given, so it
            // can also match an orphan row.
            var name = options.To.StartsWith('@') ? project.Changes[TargetIndex(options.To)].Name : options.To;
            var keep = rows.FirstOrDefault(r => r.Name == name) ?? throw new MigrationException($"'{options.To}' is not deployed.");
            // Every row recorded after the kept one, by sequence, is reverted, and the kept row
            // stays. With sequences 1, 2 and 3, keeping the row at 2 reverts only 3.
            selected = rows.Where(r => r.Sequence > keep.Sequence);
        }
        else if (options.Last is { } last) selected = rows.TakeLast(last);
        // Reversing puts the rows newest-first, so each revert runs before the reverts of the
        // changes recorded earlier than it.
        var reverting = selected.Reverse().ToList();

        // Every selected row is checked before anything runs, so one irreversible change stops the
        // whole revert.
        foreach (var row in reverting.Where(r => r.Flags.HasFlag(ChangeFlags.Irreversible) || r.RevertScript is null))
            throw new MigrationException($"'{row.Name}' cannot be reverted (it is !irreversible or has no revert script); revert stops before anything runs.");
        if (!options.AllowVariableDrift)
        {
            // The stored source is rendered again with today's variables and compared with the
            // revert text stored at deploy time. Renders that use volatile values are left out of
            // the comparison.
            var drifted = reverting.Where(r => r.RevertSource is not null
                && Render(r.Name, ScriptKinds.Revert, r.RevertSource, null) is { UsesVolatile: false } now && now.Text != r.RevertScript).Select(r => r.Name).ToList();
            if (drifted.Count > 0)
                throw new MigrationException($"The revert scripts of {string.Join(", ", drifted)} render differently with today's variables than when they were deployed. " +
                                             "Revert runs the scripts stored at deploy time; check the variables, or pass --allow-variable-drift.");
        }

        var reverted = new List<string>();
        // A dry run returns the rows in the order they would be reverted, before any write.
        if (options.DryRun) return new RevertResult(reverting.Select(r => r.Name).ToList(), []);
        try
        {
            foreach (var row in reverting)
            {
                log.Info($"reverting {row.Name}");
                await RunAsync(row.Name, !row.Flags.HasFlag(ChangeFlags.NoTransaction), async () =>
                {
                    // The revert runs the text stored at deploy time, not the project's current
                    // revert file.
                    await ExecuteScriptAsync(row.RevertScript!, cancellationToken).ConfigureAwait(false);
                    // Inside a transaction, removing the row commits together with the revert
                    // script.
                    await Store.RemoveChangeAsync(session, Schema, row.Name, cancellationToken).ConfigureAwait(false);
                    await EventAsync(MigrationEventKind.Revert, row.Name, null, cancellationToken).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
                reverted.Add(row.Name);
            }
        }
        finally
        {
            // A schema capture is taken whenever at least one revert committed, even if a later
            // one failed.
            if (reverted.Count > 0) await RecordSchemaAsync(cancellationToken).ConfigureAwait(false);
        }
        return new RevertResult(reverted, []);
    }

    private async Task<RevertResult> RevertRepeatablesAsync(RevertOptions options, CancellationToken cancellationToken)
    {
        await using var scope = await OpenAsync(options.DryRun, cancellationToken).ConfigureAwait(false);
        var journal = (await Store.GetRepeatablesAsync(session, Schema, cancellationToken).ConfigureAwait(false)).ToDictionary(r => r.Name, StringComparer.Ordinal);
        // Every named repeatable is checked before any runs. An unknown name, or one with no
        // previous text, stops the command.
        var rows = options.Repeatables.Select(path => journal.GetValueOrDefault(path) switch
        {
            null => throw new MigrationException($"'{path}' is not a deployed repeatable."),
            { PreviousText: null } => throw new MigrationException($"'{path}': no previous definition recorded."),
            var row => row,
        }).ToList();
        if (options.DryRun) return new RevertResult([], options.Repeatables);

        foreach (var row in rows)
        {
            log.Info($"restoring the previous definition of {row.Name}");
            await RunAsync(row.Name, true, async () =>
            {
                await ExecuteScriptAsync(row.PreviousText!, cancellationToken).ConfigureAwait(false);
                // The current and previous texts swap places. If B replaced A, restoring makes A
                // current with B as previous, so a second revert brings B back.
                await Store.SaveRepeatableAsync(session, Schema, new AppliedRepeatable(row.Name, ContentHasher.Hash(row.PreviousText!), row.PreviousText!, row.Text, DateTime.UtcNow, actor.User), cancellationToken).ConfigureAwait(false);
                await EventAsync(MigrationEventKind.Revert, row.Name, "previous definition restored", cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }
        // This capture happens only after every restore has succeeded.
        await RecordSchemaAsync(cancellationToken).ConfigureAwait(false);
        return new RevertResult([], options.Repeatables);
    }

    public async Task<RepairResult> RepairAsync(RepairOptions options, CancellationToken cancellationToken)
    {
        // An empty name list is rejected unless --all is passed.
        if (options.Names.Count == 0 && !options.All) throw new MigrationException("Name the changes to repair, or pass --all.");
        await using var scope = await OpenAsync(options.DryRun, cancellationToken).ConfigureAwait(false);
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        // Every named change must be in the plan and deployed. A named change that is not
        // mismatched passes this check but is not repaired.
        var named = options.Names.Select(name => status.Changes.FirstOrDefault(c => c.Change.Name == name) switch
        {
            null => throw new MigrationException($"'{name}' is not in the plan."),
            { Applied: null } => throw new MigrationException($"'{name}' is not deployed."),
            var c => c.Change.Name,
        }).ToHashSet(StringComparer.Ordinal);
        // Only mismatched changes are repaired; with --all, that means all of them.
        var repairing = status.Mismatched.Where(c => options.All || named.Contains(c.Change.Name)).ToList();
        // The changed scripts are listed from the old rows before anything is written, so a dry
        // run reports the same thing.
        var repaired = repairing.Select(c => new RepairedChange(c.Change.Name, ChangedScripts(c.Change, c.Applied!))).ToList();
        if (options.DryRun) return new RepairResult(repaired);

        foreach (var (change, state, row) in status.Changes.Where(c => c.Applied is not null))
        {
            if (repairing.Any(r => r.Change.Name == change.Name))
            {
                // The row is rebuilt from the current plan. It keeps its sequence, its
                // out-of-order and baselined marks, and the original deploy time and user; the
                // hashes and stored revert script are refreshed.
                var updated = Record(change, row!.Sequence, row.AppliedOutOfOrder, row.Baselined) with { DeployedAtUtc = row.DeployedAtUtc, DeployedBy = row.DeployedBy };
                // Each repair commits on its own, with a Repair event carrying the given reason.
                await RunAsync(change.Name, true, async () =>
                {
                    await Store.UpdateChangeAsync(session, Schema, updated, cancellationToken).ConfigureAwait(false);
                    await EventAsync(MigrationEventKind.Repair, change.Name, options.Reason, cancellationToken).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
            }
            // Editing one change changes the chain id of every change after it.
            else if (state == ChangeState.Applied && row!.ChainId != change.ChainId)
                await Store.UpdateChangeAsync(session, Schema, row with { ChainId = change.ChainId }, cancellationToken).ConfigureAwait(false);
        }
        return new RepairResult(repaired);
    }

    public async Task RecordAppliedAsync(string name, string message, CancellationToken cancellationToken)
    {
        await using var scope = await OpenAsync(false, cancellationToken).ConfigureAwait(false);
        // The change is recorded as deployed under the next sequence without any of its scripts
        // being run; the message goes into the Deploy event.
        var change = project.Find(name) ?? throw new MigrationException($"'{name}' is not in the plan.");
        var row = Record(change, NextSequence(await StatusAsync(cancellationToken).ConfigureAwait(false)));
        await RunAsync(name, true, async () =>
        {
            await Store.AddChangeAsync(session, Schema, row, cancellationToken).ConfigureAwait(false);
            await EventAsync(MigrationEventKind.Deploy, name, message, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // A fresh capture is taken because the caller is claiming the database already holds this
        // change.
        await RecordSchemaAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> BaselineAsync(string to, CancellationToken cancellationToken)
    {
        await using var scope = await OpenAsync(false, cancellationToken).ConfigureAwait(false);
        // The target is resolved after the lock is taken; an unknown target throws and the scope
        // still releases the lock.
        var target = TargetIndex(to);
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        var sequence = NextSequence(status);
        var recorded = new List<string>();
        // Only pending changes up to the target are marked as baselined; Applied and Mismatched
        // rows are left alone. No scripts run.
        foreach (var change in status.Changes.Take(target + 1).Where(c => c.State == ChangeState.Pending).Select(c => c.Change))
        {
            var row = Record(change, sequence++, baselined: true);
            await RunAsync(change.Name, true, async () =>
            {
                await Store.AddChangeAsync(session, Schema, row, cancellationToken).ConfigureAwait(false);
                await EventAsync(MigrationEventKind.Baseline, change.Name, null, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            recorded.Add(change.Name);
        }
        await RecordSchemaAsync(cancellationToken).ConfigureAwait(false);
        return recorded;
    }

    public async Task<IReadOnlyList<string>> BaselineRepeatablesAsync(ISet<string> names, CancellationToken cancellationToken)
    {
        await using var scope = await OpenAsync(false, cancellationToken).ConfigureAwait(false);
        var journal = (await Store.GetRepeatablesAsync(session, Schema, cancellationToken).ConfigureAwait(false)).ToDictionary(r => r.Name, StringComparer.Ordinal);
        var recorded = new List<string>();
        // Names that are not repeatables in the project are ignored. Each save and its event are
        // written without RunAsync, so no transaction or Fail event surrounds them.
        foreach (var repeatable in project.Repeatables.Where(r => names.Contains(r.Name)))
        {
            var text = Render(repeatable.Name, ScriptKinds.Repeatable, repeatable.Script, null).Text;
            // The hash of the rendered text matches the skip test in DeployAsync, so the next
            // deploy leaves this repeatable alone until its rendering changes.
            await Store.SaveRepeatableAsync(session, Schema, new AppliedRepeatable(repeatable.Name, ContentHasher.Hash(text), text, journal.GetValueOrDefault(repeatable.Name)?.Text, DateTime.UtcNow, actor.User), cancellationToken).ConfigureAwait(false);
            await EventAsync(MigrationEventKind.Baseline, repeatable.Name, null, cancellationToken).ConfigureAwait(false);
            recorded.Add(repeatable.Name);
        }
        return recorded;
    }

    public async Task<VerifyResult> VerifyAsync(CancellationToken cancellationToken)
    {
        // Verify only reads: it takes no lock and writes nothing to the journal.
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        var problems = new List<string>();
        foreach (var mismatched in status.Mismatched)
        {
            var scripts = ChangedScripts(mismatched.Change, mismatched.Applied!);
            // When no single script differs, the mismatch is reported without naming a script.
            problems.Add(scripts.Count == 0 ? $"{mismatched.Change.Name}: edited after deploy"
                : $"{mismatched.Change.Name}: {string.Join(", ", scripts)} {(scripts.Count == 1 ? "was" : "were")} edited after deploy");
        }
        problems.AddRange(status.Orphans.Select(o => $"{o.Name}: deployed but not in the plan"));

        // Verify scripts run only for changes with a journal row, Applied or Mismatched, that have
        // a verify script.
        foreach (var change in status.Changes.Where(c => c.State != ChangeState.Pending && c.Change.VerifyScript is not null).Select(c => c.Change))
        {
            var verify = Render(change.Name, ScriptKinds.Verify, change.VerifyScript!, change.ScriptHash).Text;
            try
            {
                // Each verify script runs in its own transaction, which the finally block always
                // rolls back, so whatever it changes inside that transaction is undone.
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                await ExecuteScriptAsync(verify, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing verify is recorded as a problem, and the remaining verifies still run.
                problems.Add($"{change.Name}: verify.sql failed: {ex.Message}");
            }
            finally
            {
                // CancellationToken.None makes sure the rollback runs to the end.
                if (session.InTransaction) await session.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }

        var recordedDump = await Store.GetPropertyAsync(session, Schema, SchemaProperty, cancellationToken).ConfigureAwait(false);
        // Both the stored dump and the live capture are hashed, so drift is detected by comparing
        // hashes.
        var recorded = HashOrNull(recordedDump);
        var live = provider.Capabilities.SupportsSchemaFingerprint ? ContentHasher.Hash(await CaptureSchemaAsync(cancellationToken).ConfigureAwait(false)) : null;
        // Drift is reported only when both a recorded capture and a live capture exist.
        if (recorded is not null && live is not null && recorded != live) problems.Add("schema drifted since the last deploy (see 'bsm diff-schema')");
        return new VerifyResult(status, recorded, live, problems);
    }

    public Task<IReadOnlyList<MigrationEvent>> LogAsync(int limit, CancellationToken cancellationToken) =>
        Store.GetEventsAsync(session, Schema, limit, cancellationToken);

    public async Task<RecordedSchema?> GetRecordedSchemaAsync(CancellationToken cancellationToken)
    {
        var dump = await Store.GetPropertyAsync(session, Schema, SchemaProperty, cancellationToken).ConfigureAwait(false);
        // With no recorded dump there is no recorded schema, whatever the other two properties
        // hold.
        if (dump is null) return null;
        var captured = await Store.GetPropertyAsync(session, Schema, SchemaCapturedProperty, cancellationToken).ConfigureAwait(false);
        var format = await Store.GetPropertyAsync(session, Schema, SchemaFormatProperty, cancellationToken).ConfigureAwait(false);
        return new RecordedSchema(dump,
            captured is null ? default : DateTime.Parse(captured, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            format is null ? 0 : int.Parse(format, CultureInfo.InvariantCulture));
    }

    public async Task<bool> RecordedWithOtherSchemaFormatAsync(CancellationToken cancellationToken) =>
        await GetRecordedSchemaAsync(cancellationToken).ConfigureAwait(false) is { } recorded && recorded.FormatVersion != provider.Schema.FormatVersion;

    public Task<string> CaptureSchemaAsync(CancellationToken cancellationToken) => provider.Schema.CaptureAsync(session, Schema, cancellationToken);

    public async Task<IReadOnlyList<ResourceAction>> PlanResourcesAsync(CancellationToken cancellationToken) =>
        provider.Resources is null ? [] : await provider.Resources.PlanAsync(session, Environment, cancellationToken).ConfigureAwait(false);

    public async Task<IReadOnlyList<ResourceAction>> ProvisionAsync(bool dryRun, bool allowDestructive, CancellationToken cancellationToken)
    {
        await using var scope = await OpenAsync(dryRun, cancellationToken).ConfigureAwait(false);
        var actions = (await PlanResourcesAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.Kind == ResourceActionKind.Create || (allowDestructive && a.Kind == ResourceActionKind.Delete)).ToList();
        if (!dryRun && actions.Count > 0) await ApplyResourcesAsync(actions, cancellationToken).ConfigureAwait(false);
        return actions;
    }

    private async Task ApplyResourcesAsync(IReadOnlyList<ResourceAction> actions, CancellationToken cancellationToken)
    {
        // All actions go to the provider in one call, then one Provision event per action is
        // journaled, named by resource type and name.
        await provider.Resources!.ApplyAsync(session, Environment, actions, cancellationToken).ConfigureAwait(false);
        foreach (var action in actions)
            await EventAsync(MigrationEventKind.Provision, $"{action.ResourceType} {action.Name}", $"{action.Kind}: {action.Description}", cancellationToken).ConfigureAwait(false);
    }
}

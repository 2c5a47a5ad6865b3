using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Preprocessing;
using Badger.SqlMigrate.Core.Project;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Core.Engine;

public sealed class MigrationEngine
{
    private readonly MigrationProject project;
    private readonly IDatabaseProvider provider;
    private readonly IDatabaseSession session;
    private readonly Actor actor;
    private readonly IMigrationLog log;
    private readonly IReadOnlyDictionary<string, string>? variables;
    private ScriptPreprocessor? preprocessor;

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

    public PreprocessorOptions Preprocessing { get; init; } = new();

    /// <summary>Lets the engine work on a database recorded under another environment, and record this one.</summary>
    public bool AllowEnvironmentMismatch { get; init; }

    public DeploymentEnvironment Environment { get; }

    public ScriptPreprocessor Preprocessor => preprocessor ??= new ScriptPreprocessor(Environment, provider.ResolveDatabaseName(Environment), actor, variables, Preprocessing);

    public PreprocessResult Render(string name, string kind, string script, string? version) => throw new NotImplementedException();

    public IReadOnlyList<(string Change, string Kind, LintDiagnostic Diagnostic)> Lint() => throw new NotImplementedException();

    public Task<StatusResult> StatusAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<string?> GetRecordedEnvironmentAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<DeployResult> DeployAsync(DeployOptions options, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<string> GenerateScriptAsync(string? to, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<RevertResult> RevertAsync(RevertOptions options, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<RepairResult> RepairAsync(RepairOptions options, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task RecordAppliedAsync(string name, string message, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IReadOnlyList<string>> BaselineAsync(string to, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IReadOnlyList<string>> BaselineRepeatablesAsync(ISet<string> names, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<VerifyResult> VerifyAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IReadOnlyList<MigrationEvent>> LogAsync(int limit, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<RecordedSchema?> GetRecordedSchemaAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<bool> RecordedWithOtherSchemaFormatAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<string> CaptureSchemaAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IReadOnlyList<ResourceAction>> PlanResourcesAsync(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IReadOnlyList<ResourceAction>> ProvisionAsync(bool dryRun, bool allowDestructive, CancellationToken cancellationToken) => throw new NotImplementedException();
}

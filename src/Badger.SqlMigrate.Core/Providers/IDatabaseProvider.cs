using Badger.SqlMigrate.Core.Configuration;

namespace Badger.SqlMigrate.Core.Providers;

/// <summary>Everything bsm needs from one database product.</summary>
public interface IDatabaseProvider
{
    string Id { get; }

    string DisplayName { get; }

    ProviderCapabilities Capabilities { get; }

    IScriptParser Parser { get; }

    IScriptLinter Linter { get; }

    IStateStore StateStore { get; }

    IDeployLock Lock { get; }

    ISchemaInspector Schema { get; }

    ISchemaScripter? Scripter { get; }

    IEnvironmentResources? Resources { get; }

    IScratchDatabases? ScratchDatabases { get; }

    IScriptIncludes? Includes { get; }

    string DefaultSchema { get; }

    IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment);

    Endpoint? ResolveEndpoint(DeploymentEnvironment environment);

    string? ResolveDatabaseName(DeploymentEnvironment environment);

    Task<IDatabaseSession> OpenSessionAsync(DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken);

    Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(IDatabaseSession session, CancellationToken cancellationToken);

    string FormatBatchSeparator();

    string FormatComment(string text);

    string QuoteIdentifier(string name);
}

public sealed class ProviderCapabilities
{
    public bool TransactionalDdl { get; init; }

    public bool SupportsDeployLock { get; init; }

    public bool SupportsSchemaFingerprint { get; init; }

    public IReadOnlySet<AuthenticationKind> SupportedAuthentication { get; init; } = new HashSet<AuthenticationKind>();
}

/// <summary>An open connection to the target database.</summary>
public interface IDatabaseSession : IAsyncDisposable
{
    /// <summary>Server messages (notices, PRINT output).</summary>
    event Action<string>? Message;

    string Description { get; }

    bool InTransaction { get; }

    TimeSpan? CommandTimeout { get; set; }

    Task BeginTransactionAsync(CancellationToken cancellationToken);

    Task CommitAsync(CancellationToken cancellationToken);

    Task RollbackAsync(CancellationToken cancellationToken);

    /// <summary>Runs one batch; parameters are named without their prefix and referenced as @name.</summary>
    Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken);

    /// <summary>Rows keyed by column name; database nulls are null.</summary>
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken);
}

public sealed record Endpoint(string Host, int Port);

/// <summary>What a session needs beside the environment: a tunnel's endpoint, token sources, where relative paths start.</summary>
public sealed class SessionContext
{
    public static SessionContext Empty { get; } = new();

    public Endpoint? EndpointOverride { get; init; }

    public IAccessTokenProvider? Tokens { get; init; }

    public Func<AuthenticationKind?, EntraOptions, IAccessTokenProvider?> CreateTokenProvider { get; init; } = (_, _) => null;

    public Action<string> Warn { get; init; } = _ => { };

    public string BaseDirectory { get; init; } = System.Environment.CurrentDirectory;
}

/// <summary>A source of access tokens (Entra ID).</summary>
public interface IAccessTokenProvider
{
    string DefaultScope { get; }

    Task<Azure.Core.AccessToken> GetTokenAsync(IReadOnlyList<string> scopes, CancellationToken cancellationToken);
}

public interface IDeployLock
{
    Task<IAsyncDisposable> AcquireAsync(IDatabaseSession session, string stateSchema, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>Client-side include commands spliced into a script before anything else reads it.</summary>
public interface IScriptIncludes
{
    string Expand(string script, string scriptPath, string projectRoot, ISet<string> included);
}

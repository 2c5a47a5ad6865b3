namespace Badger.SqlMigrate.Core.Configuration;

/// <summary>How bsm signs in. YAML spells the members camelCase (password, entraDefault, ...).</summary>
public enum AuthenticationKind
{
    Password,
    Integrated,
    Certificate,
    Entra,
    EntraDefault,
    EntraAzureCli,
    EntraAzurePowerShell,
    EntraAzureDeveloperCli,
    EntraManagedIdentity,
    EntraWorkloadIdentity,
    EntraInteractive,
    EntraDeviceCode,
    EntraWebAuthenticationBroker,
    EntraVisualStudio,
    EntraVisualStudioCode,
    EntraKerberos,
}

public sealed record EntraOptions
{
    public string? TenantId { get; init; }

    /// <summary>The application (client) id, for managed identity, workload identity and interactive sign-in.</summary>
    public string? ClientId { get; init; }
}

public enum TlsMode
{
    Disable,
    Optional,
    Mandatory,
    Strict,
}

public sealed record TlsOptions
{
    public TlsMode? Mode { get; init; }

    public bool TrustServerCertificate { get; init; }

    public string? ServerCertificate { get; init; }

    public string? HostNameInCertificate { get; init; }
}

public sealed record SshOptions
{
    public required string Host { get; init; }

    public int Port { get; init; } = 22;

    public required string User { get; init; }

    public string? Password { get; init; }

    public string? KeyFile { get; init; }

    public string? Passphrase { get; init; }

    /// <summary>The server's expected host key fingerprint (SHA256:... as ssh-keygen -l prints it); unchecked when absent.</summary>
    public string? HostKey { get; init; }
}

public enum OrderingPolicy
{
    /// <summary>A pending change may run after later ones when its requirements are deployed.</summary>
    Dependency,

    /// <summary>Exact plan order.</summary>
    Strict,
}

public enum UnknownVariablePolicy
{
    Error,
    Keep,
}

public sealed record PreprocessorOptions
{
    public UnknownVariablePolicy Unknown { get; init; } = UnknownVariablePolicy.Error;

    public bool SqlCmdSyntax { get; init; } = true;
}

/// <summary>Whether an optional part of the database goes into the schema fingerprint.</summary>
public enum FingerprintPart
{
    Ignore,
    Include,
}

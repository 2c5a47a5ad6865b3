using System.Text.Json;
using Azure.Core;
using Azure.Identity;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Connectivity;

/// <summary>Entra ID access tokens, one Azure.Identity credential per Entra authentication kind.</summary>
public sealed class EntraTokenProvider : IAccessTokenProvider
{
    private static readonly TokenCachePersistenceOptions Cache = new() { Name = "bsm" };

    private readonly AuthenticationKind kind;
    private readonly TokenCredential credential;

    /// <summary>Where an interactive or device-code sign-in is saved, so the next run finds it in the token cache.</summary>
    private readonly string? recordPath;

    private EntraTokenProvider(AuthenticationKind kind, TokenCredential credential, string? recordPath)
    {
        this.kind = kind;
        this.credential = credential;
        this.recordPath = recordPath;
    }

    public string DefaultScope => "https://database.windows.net/.default";

    private static string SignInFolder => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".bsm", "entra");

    public static EntraTokenProvider? Create(AuthenticationKind? kind, EntraOptions options, string cacheName, Action<string> prompt)
    {
        if (kind is null or AuthenticationKind.Password or AuthenticationKind.Integrated or AuthenticationKind.Certificate or AuthenticationKind.EntraKerberos)
        {
            return null;
        }

        var recordPath = Path.Combine(SignInFolder, string.Concat(cacheName.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_')) + ".json");
        var record = LoadRecord(recordPath);
        TokenCredential credential;
        switch (kind)
        {
            case AuthenticationKind.EntraInteractive or AuthenticationKind.EntraWebAuthenticationBroker:
                var browser = new InteractiveBrowserCredentialOptions { TenantId = options.TenantId, TokenCachePersistenceOptions = Cache, AuthenticationRecord = record };
                browser.ClientId = options.ClientId ?? browser.ClientId;
                credential = new InteractiveBrowserCredential(browser);
                break;
            case AuthenticationKind.EntraDeviceCode:
                var device = new DeviceCodeCredentialOptions
                {
                    TenantId = options.TenantId,
                    TokenCachePersistenceOptions = Cache,
                    AuthenticationRecord = record,
                    DeviceCodeCallback = (info, _) =>
                    {
                        prompt(info.Message);
                        return Task.CompletedTask;
                    },
                };
                device.ClientId = options.ClientId ?? device.ClientId;
                credential = new DeviceCodeCredential(device);
                break;
            default:
                recordPath = null;
                credential = Credential(kind.Value, options);
                break;
        }

        return new EntraTokenProvider(kind.Value, credential, recordPath);
    }

    private static TokenCredential Credential(AuthenticationKind kind, EntraOptions options)
    {
        switch (kind)
        {
            case AuthenticationKind.EntraAzureCli: return new AzureCliCredential(new AzureCliCredentialOptions { TenantId = options.TenantId });
            case AuthenticationKind.EntraAzurePowerShell: return new AzurePowerShellCredential(new AzurePowerShellCredentialOptions { TenantId = options.TenantId });
            case AuthenticationKind.EntraAzureDeveloperCli: return new AzureDeveloperCliCredential(new AzureDeveloperCliCredentialOptions { TenantId = options.TenantId });
            case AuthenticationKind.EntraVisualStudio: return new VisualStudioCredential(new VisualStudioCredentialOptions { TenantId = options.TenantId });
            case AuthenticationKind.EntraVisualStudioCode: return new VisualStudioCodeCredential(new VisualStudioCodeCredentialOptions { TenantId = options.TenantId });
            case AuthenticationKind.EntraManagedIdentity:
                return new ManagedIdentityCredential(new ManagedIdentityCredentialOptions(options.ClientId is null ? ManagedIdentityId.SystemAssigned : ManagedIdentityId.FromUserAssignedClientId(options.ClientId)));
            case AuthenticationKind.EntraWorkloadIdentity:
                // Unset values keep what the options read from AZURE_TENANT_ID / AZURE_CLIENT_ID.
                var workload = new WorkloadIdentityCredentialOptions();
                workload.TenantId = options.TenantId ?? workload.TenantId;
                workload.ClientId = options.ClientId ?? workload.ClientId;
                return new WorkloadIdentityCredential(workload);
            default:
                var defaults = new DefaultAzureCredentialOptions();
                defaults.TenantId = options.TenantId ?? defaults.TenantId;
                defaults.ManagedIdentityClientId = options.ClientId ?? defaults.ManagedIdentityClientId;
                return new DefaultAzureCredential(defaults);
        }
    }

    public async Task<AccessToken> GetTokenAsync(IReadOnlyList<string> scopes, CancellationToken cancellationToken)
    {
        var context = new TokenRequestContext([.. scopes]);
        try
        {
            if (recordPath is not null && !File.Exists(recordPath))
            {
                var record = credential is DeviceCodeCredential device
                    ? await device.AuthenticateAsync(context, cancellationToken).ConfigureAwait(false)
                    : await ((InteractiveBrowserCredential)credential).AuthenticateAsync(context, cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(SignInFolder);
                await using var file = File.Create(recordPath);
                await record.SerializeAsync(file, cancellationToken).ConfigureAwait(false);
            }

            return await credential.GetTokenAsync(context, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is AuthenticationFailedException or CredentialUnavailableException)
        {
            var name = kind.ToString();
            throw new MigrationException($"Entra sign-in ({char.ToLowerInvariant(name[0])}{name[1..]}) failed: {ex.Message}", ex);
        }
    }

    /// <summary>Removes saved sign-ins; returns how many.</summary>
    public static int ClearSavedSignIns()
    {
        if (!Directory.Exists(SignInFolder))
        {
            return 0;
        }

        var files = Directory.GetFiles(SignInFolder, "*.json");
        foreach (var file in files)
        {
            File.Delete(file);
        }

        return files.Length;
    }

    private static AuthenticationRecord? LoadRecord(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using var file = File.OpenRead(path);
            return AuthenticationRecord.Deserialize(file);
        }
        catch (JsonException)
        {
            // A damaged record only costs a new sign-in.
            return null;
        }
    }
}

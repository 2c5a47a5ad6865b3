using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;
using Renci.SshNet;

namespace Badger.SqlMigrate.Connectivity;

/// <summary>A local port on 127.0.0.1 forwarded through an SSH server to the database endpoint.</summary>
public sealed class SshTunnel : IDisposable
{
    private SshClient? client;
    private ForwardedPortLocal? port;

    public required Endpoint LocalEndpoint { get; init; }

    public static SshTunnel Open(SshOptions options, Endpoint? remote, Action<string> warn)
    {
        if (remote is null)
        {
            throw new MigrationException("An SSH tunnel needs the database host and port in the environment (not only a connection string).");
        }

        var target = $"{options.User}@{options.Host}:{options.Port}";
        string? mismatch = null;
        SshClient? ssh = null;
        try
        {
            AuthenticationMethod method = options.KeyFile is not null
                ? new PrivateKeyAuthenticationMethod(options.User, new PrivateKeyFile(options.KeyFile, options.Passphrase))
                : new PasswordAuthenticationMethod(options.User, options.Password ?? string.Empty);
            ssh = new SshClient(new ConnectionInfo(options.Host, options.Port, options.User, method));
            ssh.HostKeyReceived += (_, e) =>
            {
                var fingerprint = "SHA256:" + e.FingerPrintSHA256;
                if (options.HostKey is null)
                {
                    warn($"ssh: host key of {options.Host} is not pinned; add 'hostKey: {fingerprint}' under ssh to check it.");
                }
                else if (!string.Equals(options.HostKey.Trim(), fingerprint, StringComparison.Ordinal))
                {
                    mismatch = fingerprint;
                    e.CanTrust = false;
                }
            };
            ssh.Connect();

            var port = new ForwardedPortLocal("127.0.0.1", 0, remote.Host, (uint)remote.Port);
            ssh.AddForwardedPort(port);
            port.Start();
            return new SshTunnel { client = ssh, port = port, LocalEndpoint = new Endpoint("127.0.0.1", (int)port.BoundPort) };
        }
        catch (Exception ex) when (ex is not MigrationException)
        {
            ssh?.Dispose();
            var reason = mismatch is null ? ex.Message : $"the server's host key {mismatch} does not match hostKey {options.HostKey}.";
            throw new MigrationException($"SSH to {target} failed: {reason}", ex);
        }
    }

    public void Dispose()
    {
        port?.Stop();
        client?.Disconnect();
        client?.Dispose();
    }
}

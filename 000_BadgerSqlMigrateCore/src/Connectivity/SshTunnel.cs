using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Providers;

namespace Badger.SqlMigrate.Connectivity;

/// <summary>A local port on 127.0.0.1 forwarded through an SSH server to the database endpoint.</summary>
public sealed class SshTunnel : IDisposable
{
    public required Endpoint LocalEndpoint { get; init; }

    public static SshTunnel Open(SshOptions options, Endpoint? remote, Action<string> warn) => throw new NotImplementedException();

    public void Dispose()
    {
    }
}

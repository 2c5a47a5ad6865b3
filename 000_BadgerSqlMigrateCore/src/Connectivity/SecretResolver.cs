namespace Badger.SqlMigrate.Connectivity;

/// <summary>Replaces <c>${env:NAME}</c> and <c>${file:path}</c> in a bsm.yaml value.</summary>
public static class SecretResolver
{
    public static string Resolve(string text) => throw new NotImplementedException();
}

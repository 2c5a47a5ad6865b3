namespace Badger.SqlMigrate.Core.Providers;

/// <summary>Provider ids (as bsm.yaml's <c>provider</c> spells them) and how to make each provider.</summary>
public sealed class ProviderRegistry
{
    private readonly Dictionary<string, Func<IDatabaseProvider>> factories = new(StringComparer.OrdinalIgnoreCase);

    public ProviderRegistry Register(string id, Func<IDatabaseProvider> factory)
    {
        factories[id] = factory;
        return this;
    }

    public IDatabaseProvider Resolve(string id) =>
        factories.TryGetValue(id, out var factory)
            ? factory()
            : throw new MigrationException($"Unknown provider '{id}'. Known: {string.Join(", ", factories.Keys)}.");
}

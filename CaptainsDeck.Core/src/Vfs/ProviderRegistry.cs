namespace CaptainsDeck.Core.Vfs;

/// <summary>Resolves a path to its provider, first match wins. Later registrations
/// are placed ahead of earlier ones.</summary>
public sealed class ProviderRegistry
{
    private readonly List<IZenithProvider> _providers = [];
    private readonly object _lock = new();

    public void Register(IZenithProvider provider)
    {
        lock (_lock) _providers.Insert(0, provider);
    }

    public void Unregister(Func<IZenithProvider, bool> match)
    {
        lock (_lock) _providers.RemoveAll(p => match(p));
    }

    public IZenithProvider Resolve(string path)
    {
        lock (_lock)
            return _providers.FirstOrDefault(p => p.CanHandle(path))
                ?? throw new InvalidOperationException($"No provider for '{path}'");
    }
}

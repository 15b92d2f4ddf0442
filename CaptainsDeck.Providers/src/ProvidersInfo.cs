using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Providers.Flat;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;
using CaptainsDeck.Providers.Search;
using CaptainsDeck.Providers.Synthetic;

namespace CaptainsDeck.Providers;

/// <summary>
/// Name holds the assembly's root namespace text; CreateDefaultRegistry joins its providers.
/// </summary>
public static class ProvidersInfo
{
    public const string Name = "CaptainsDeck.Providers";

    /// <summary>
    /// Every provider of this assembly. The registry tries the last registered first, so the
    /// filesystem goes in first and every scheme after it wins its own paths. The archive
    /// providers are the shared instances, whose index and passwords the rest of the app uses.
    /// </summary>
    public static ProviderRegistry CreateDefaultRegistry()
    {
        var registry = new ProviderRegistry();
        registry.Register(new LocalProvider());
        registry.Register(Archives.Archives.Zip);
        registry.Register(Archives.Archives.Sharp);
        registry.Register(new RemoteProvider());
        registry.Register(new SearchProvider());
        registry.Register(new FlatProvider());
        registry.Register(new SyntheticProvider());
        return registry;
    }
}

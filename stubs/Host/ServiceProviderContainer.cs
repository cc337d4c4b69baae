// Stand-in for the host's Prism container: an IContainerExtension over Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace SDM.Host;

/// <summary>
/// Collects the descriptors it is handed and resolves from them; the provider is built on the first resolve.
/// </summary>
public sealed class ServiceProviderContainer : IContainerExtension
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;

    public void Populate(IServiceCollection services)
    {
        foreach (var descriptor in services)
            _services.Add(descriptor);
    }

    public object Resolve(Type type)
        => (_provider ??= _services.BuildServiceProvider()).GetRequiredService(type);
}

// Stand-in for Prism's container interfaces (Prism.Ioc), which no registry serves here.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

/// <summary>
/// Registration side of the host's container.
/// </summary>
public interface IContainerRegistry
{
}

/// <summary>
/// Resolution side of the host's container.
/// </summary>
public interface IContainerProvider
{
    object Resolve(Type type);
}

/// <summary>
/// The host's container: takes Microsoft.Extensions.DependencyInjection descriptors and resolves them.
/// </summary>
public interface IContainerExtension : IContainerRegistry, IContainerProvider
{
    void Populate(IServiceCollection services);
}

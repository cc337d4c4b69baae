// Stand-in for Prism's module interface (Prism.Modularity), which no registry serves here.
using Prism.Ioc;

namespace Prism.Modularity;

/// <summary>
/// A plug-in module: registers its types, then is told the container is ready.
/// </summary>
public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}

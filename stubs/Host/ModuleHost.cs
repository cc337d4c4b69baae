// Stand-in for the host's module loading: the host services over one machine, then a plug-in module.
using Microsoft.Extensions.DependencyInjection;
using Prism.Modularity;
using SDM.Core.Abstractions;

namespace SDM.Host;

/// <summary>
/// Loads a plug-in module as the host does.
/// </summary>
public static class ModuleHost
{
    /// <summary>
    /// Registers the log (standard error unless one is given) and the machine's services, then lets the
    /// module register its types and initialize.
    /// </summary>
    public static ServiceProviderContainer Load(IModule module, MachineFile machine, ILogService? log = null)
    {
        var container = new ServiceProviderContainer();
        container.Populate(new JsonMachine(machine).AddTo(new ServiceCollection().AddSingleton<ILogService>(log ?? new ConsoleLogService())));
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    /// <summary>
    /// Every safety rule registered in the container.
    /// </summary>
    public static IReadOnlyList<ISafetyRule> ResolveRules(this ServiceProviderContainer container)
        => ((IEnumerable<ISafetyRule>)container.Resolve(typeof(IEnumerable<ISafetyRule>))).ToList();
}

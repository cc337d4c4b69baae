using Microsoft.Extensions.DependencyInjection;
using Plugin.SafetyRule.Builtin;
using SDM.Core.Abstractions;
using SDM.Host;

namespace Plugin.SafetyRule.Builtin.Tests;

/// <summary>
/// Loads the plug-in into the stand-in container as the host does, over a machine made in the test.
/// </summary>
internal static class TestHost
{
    public static ServiceProviderContainer Load(MachineFile machine)
    {
        var container = new ServiceProviderContainer();
        var services = new ServiceCollection().AddSingleton<ILogService, ConsoleLogService>();
        container.Populate(new JsonMachine(machine).AddTo(services));
        var module = new BuiltinSafetyRulesModule();
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    public static IReadOnlyList<ISafetyRule> Rules(ServiceProviderContainer container)
        => ((IEnumerable<ISafetyRule>)container.Resolve(typeof(IEnumerable<ISafetyRule>))).ToList();
}

/*
 * Registers the four built-in safety rules with Prism. Each rule is added to a Microsoft
 * ServiceCollection as a singleton of its concrete type, and again through AddSingletonAlias under
 * ISafetyRule. The collection is then populated into the container.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using Plugin.SafetyRule.Builtin.Rules;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.SafetyRule.Builtin;

/// <summary>
/// 内建安全规则插件：支持 Axis / IO / Var / ConditionGroup 四种安全检查。
/// </summary>
[AutoRegister]
public sealed class BuiltinSafetyRulesModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // The collection is built separately and handed over at the end. The cast used there
        // throws InvalidCastException if the registry passed in is not an IContainerExtension.
        var services = new ServiceCollection();

        services.AddSingleton<AxisSafetyRule>();
        services.AddSingletonAlias<ISafetyRule, AxisSafetyRule>();

        services.AddSingleton<IoSafetyRule>();
        services.AddSingletonAlias<ISafetyRule, IoSafetyRule>();

        services.AddSingleton<VarSafetyRule>();
        services.AddSingletonAlias<ISafetyRule, VarSafetyRule>();

        services.AddSingleton<ConditionGroupSafetyRule>();
        services.AddSingletonAlias<ISafetyRule, ConditionGroupSafetyRule>();

        ((IContainerExtension)containerRegistry).Populate(services);
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}

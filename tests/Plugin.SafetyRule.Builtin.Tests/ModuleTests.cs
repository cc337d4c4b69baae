using Plugin.SafetyRule.Builtin.Rules;
using SDM.Core.Models;
using SDM.Host;

namespace Plugin.SafetyRule.Builtin.Tests;

public sealed class ModuleTests
{
    [Fact]
    public void RegistersTheFourRulesAsTheirOwnSingletons()
    {
        var container = ModuleHost.Load(new BuiltinSafetyRulesModule(), new MachineFile());

        var rules = container.ResolveRules();

        Assert.Equal(
            new SafetyCheckType?[] { SafetyCheckType.Axis, SafetyCheckType.Io, SafetyCheckType.Var, SafetyCheckType.ConditionGroup },
            rules.Select(rule => rule.CheckType));
        Assert.Same(container.Resolve(typeof(AxisSafetyRule)), rules[0]);
        Assert.Same(container.Resolve(typeof(IoSafetyRule)), rules[1]);
        Assert.Same(container.Resolve(typeof(VarSafetyRule)), rules[2]);
        Assert.Same(container.Resolve(typeof(ConditionGroupSafetyRule)), rules[3]);
    }
}

/*
 * Checks how the built-in module registers its rules and how starting and stopping them governs
 * evaluation. The first test loads the module with an empty machine and expects four rules in a
 * fixed order, each the same instance that a resolve by its own type returns. The second builds
 * one context per rule over a machine that trips all four. It expects every check to be allowed
 * before start, refused after start and allowed again after stop.
 */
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
        // Assert.Same shows that the rule list and a resolve by type give one shared instance for
        // each rule.
        Assert.Same(container.Resolve(typeof(AxisSafetyRule)), rules[0]);
        Assert.Same(container.Resolve(typeof(IoSafetyRule)), rules[1]);
        Assert.Same(container.Resolve(typeof(VarSafetyRule)), rules[2]);
        Assert.Same(container.Resolve(typeof(ConditionGroupSafetyRule)), rules[3]);
    }

    [Fact]
    public async Task RulesAllowBeforeStartAndAfterStop()
    {
        var machine = new MachineFile
        {
            Endpoints = { ["DO:clamp"] = true, ["DI:door_closed"] = false },
            Variables = { ["cell.mode"] = "Maintenance" },
            MonitorRules =
            [
                Rig.Rule(SafetyDecision.Stop, new MonitorCondition { Hardware = "DO:clamp", State = false }),
                Rig.Rule(SafetyDecision.Stop, new MonitorCondition
                {
                    Kind = MonitorConditionKind.VariableValue, VariablePath = "cell.mode", VarType = MonitorVarType.Enum, EnumValue = "Maintenance"
                })
            ],
            ConditionGroups =
            [
                new ConditionGroupItem
                {
                    // door_closed reads false while the condition expects true, so this group
                    // would decide Stop.
                    GroupId = "door",
                    Decision = SafetyDecision.Stop,
                    Conditions = [new() { Source = SafetyConditionSource.Io, Io = new() { HardwareId = "DI:door_closed", ExpectedState = true } }]
                }
            ]
        };
        SafetyContext[] refused =
        [
            new() { CheckType = SafetyCheckType.Axis, TargetPosition = 350 },
            new() { CheckType = SafetyCheckType.Io, HardwarePath = "clamp", IoType = IoType.Do, ExpectedState = false, OperationDescription = "WriteDo" },
            new() { CheckType = SafetyCheckType.Var, VariableKey = "cell.mode" },
            new() { CheckType = SafetyCheckType.ConditionGroup, ConditionGroupIds = ["door"] }
        ];
        var rules = ModuleHost.Load(new BuiltinSafetyRulesModule(), machine).ResolveRules();

        // Pairs rule i with refused[i], so this relies on the order Axis, Io, Var, ConditionGroup
        // that the first test asserts.
        async Task<bool[]> Allowed() => await Task.WhenAll(rules.Select(async (rule, i) => (await rule.Check(refused[i])).IsAllowed));

        Assert.All(await Allowed(), Assert.True);
        foreach (var rule in rules)
            await rule.StartAsync(CancellationToken.None);
        Assert.All(await Allowed(), Assert.False);
        foreach (var rule in rules)
            await rule.StopAsync(CancellationToken.None);
        Assert.All(await Allowed(), Assert.True);
    }
}

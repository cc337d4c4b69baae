/*
 * Checks how the variable rule gates a variable against a single monitor condition. Machine binds
 * each condition to cell.v and stores the test's value there. It wraps the condition in a rule
 * whose decision is Pause, so a match yields Pause and no match yields Allow.
 */
using Plugin.SafetyRule.Builtin.Rules;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Core.Rules.Conditions;
using SDM.Host;

namespace Plugin.SafetyRule.Builtin.Tests;

public sealed class VarSafetyRuleTests
{
    /// <summary>
    /// 150 is outside 0 to 100; 120 is not above 200; the text abc is not treated as a number below
    /// 1000; off is read as false; maintenance matches Maintenance despite case.
    /// </summary>
    public static TheoryData<MonitorCondition, object, SafetyDecision> Conditions => new()
    {
        { new() { VarType = MonitorVarType.Number, UseRange = true, Min = 0, Max = 100 }, 150.0, SafetyDecision.Pause },
        { new() { VarType = MonitorVarType.Number, Operator = ComparisonOperator.Greater, Threshold = 200 }, 120.0, SafetyDecision.Allow },
        { new() { VarType = MonitorVarType.Number, Operator = ComparisonOperator.Less, Threshold = 1000 }, "abc", SafetyDecision.Allow },
        { new() { VarType = MonitorVarType.Bool, State = false }, "off", SafetyDecision.Pause },
        { new() { VarType = MonitorVarType.Enum, EnumValue = "Maintenance" }, "maintenance", SafetyDecision.Pause },
    };

    [Theory]
    [MemberData(nameof(Conditions))]
    public async Task GatesVariableValueByCondition(MonitorCondition condition, object value, SafetyDecision decision)
    {
        var rule = await Rig.StartAsync<VarSafetyRule>(Machine(condition, value));

        Assert.Equal(decision, (await rule.Check(new SafetyContext { CheckType = SafetyCheckType.Var, VariableKey = "cell.v" })).Decision);
    }

    [Fact]
    public async Task SkipsNumberConditionWithoutOperatorOrRangeAtStart()
    {
        var log = new RecordingLog();

        // A Number condition with neither an operator nor a range is expected to be dropped, so
        // the start message counts no gate rules.
        await Rig.StartAsync<VarSafetyRule>(Machine(new MonitorCondition { VarType = MonitorVarType.Number }, 1.0), log);

        Assert.Contains("[SafetyRule.Var] started, gateRules=0", log.Lines);
    }

    private static MachineFile Machine(MonitorCondition condition, object value)
    {
        // Sets these fields on the instance passed in; Conditions builds new instances on each
        // read.
        condition.Kind = MonitorConditionKind.VariableValue;
        condition.VariablePath = "cell.v";
        return new() { Variables = { ["cell.v"] = value }, MonitorRules = [Rig.Rule(SafetyDecision.Pause, condition)] };
    }

    /// <summary>
    /// Collects messages of every level into one list, so the assertion does not depend on which
    /// level the rule logs at.
    /// </summary>
    private sealed class RecordingLog : ILogService
    {
        public List<string> Lines { get; } = [];

        public void Debug(string message) => Lines.Add(message);

        public void Info(string message) => Lines.Add(message);

        public void Warn(string message) => Lines.Add(message);

        public void Error(string message) => Lines.Add(message);
    }
}

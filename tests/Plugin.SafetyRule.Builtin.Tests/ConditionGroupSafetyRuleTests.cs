/*
 * Tests the condition group rule against one machine: z at 5 mm, DI:door_closed on, feed.rate 120,
 * cell.ready true and cell.mode Auto. A group lists conditions that must hold, and each test group
 * carries decision Stop, so a failing group reports Stop and a passing one reports Allow. Requests
 * name groups by id or by section, and the tests check which groups are found, skipped or
 * rejected.
 */
using Plugin.SafetyRule.Builtin.Rules;
using SDM.Core.Models;
using SDM.Host;

namespace Plugin.SafetyRule.Builtin.Tests;

public sealed class ConditionGroupSafetyRuleTests
{
    [Theory]
    [InlineData(SafetyConditionMatchMode.All, SafetyDecision.Stop)]
    [InlineData(SafetyConditionMatchMode.Any, SafetyDecision.Allow)]
    public async Task MatchesIoAxisAndVariableConditionsAllOrAny(SafetyConditionMatchMode mode, SafetyDecision decision)
    {
        // The door is closed as expected and z at 5 lies within 0 to 50, but feed.rate 120 is not
        // above 150. With All, that one failure stops the step; with Any, the two passing
        // conditions allow it.
        var group = Group("cell", Io("="), Axis("InRange"), Var("feed.rate", SafetyVariableValueType.Number, ">", "150"));
        group.MatchMode = mode;
        var rule = await Rig.StartAsync<ConditionGroupSafetyRule>(Machine(group));

        Assert.Equal(decision, (await rule.Check(Request("cell"))).Decision);
    }

    /// <summary>
    /// Traced against the machine: door true is not != true, z at 5 is not outside 0 to 50, 5 &lt;
    /// 10 holds, cell.ready is true, Auto is not Manual, and a variable the machine lacks counts as
    /// failing.
    /// </summary>
    public static TheoryData<SafetyConditionItem, SafetyDecision> Conditions => new()
    {
        { Io("!="), SafetyDecision.Stop },
        { Axis("OutsideRange"), SafetyDecision.Stop },
        { Axis("<", expected: 10), SafetyDecision.Allow },
        { Var("cell.ready", SafetyVariableValueType.Boolean, "=", "true"), SafetyDecision.Allow },
        { Var("cell.mode", SafetyVariableValueType.String, "=", "Manual"), SafetyDecision.Stop },
        { Var("no.such", SafetyVariableValueType.Number, "=", "1"), SafetyDecision.Stop },
    };

    [Theory]
    [MemberData(nameof(Conditions))]
    public async Task EvaluatesEachConditionSource(SafetyConditionItem condition, SafetyDecision decision)
    {
        var rule = await Rig.StartAsync<ConditionGroupSafetyRule>(Machine(Group("cell", condition)));

        Assert.Equal(decision, (await rule.Check(Request("cell"))).Decision);
    }

    /// <summary>
    /// An unknown id or a group with no conditions gives Block, and a disabled group gives Allow.
    /// In the mixed list the failing group's Stop wins over two unknown ids, since Stop ranks above
    /// Block. With no ids the section name finds the group, yet the same section under an Axis
    /// check gives Allow.
    /// </summary>
    [Theory]
    [InlineData("missing", null, SafetyCheckType.ConditionGroup, SafetyDecision.Block)]
    [InlineData("disabled", null, SafetyCheckType.ConditionGroup, SafetyDecision.Allow)]
    [InlineData("invalid", null, SafetyCheckType.ConditionGroup, SafetyDecision.Block)]
    [InlineData("missing,failing,also-missing", null, SafetyCheckType.ConditionGroup, SafetyDecision.Stop)]
    [InlineData(null, "failing", SafetyCheckType.ConditionGroup, SafetyDecision.Stop)]
    [InlineData(null, "failing", SafetyCheckType.Axis, SafetyDecision.Allow)]
    public async Task ResolvesRequestedGroups(string? ids, string? section, SafetyCheckType checkType, SafetyDecision decision)
    {
        // This group would fail its door check if it were enabled, so an Allow shows it was passed
        // over.
        var disabled = Group("disabled", Io("!="));
        disabled.Enabled = false;
        // The group named invalid is built with no conditions at all.
        var rule = await Rig.StartAsync<ConditionGroupSafetyRule>(Machine(Group("failing", Io("!=")), disabled, Group("invalid")));

        var result = await rule.Check(new SafetyContext
        {
            CheckType = checkType,
            ConditionGroupIds = ids?.Split(',') ?? [],
            SectionName = section
        });

        Assert.Equal(decision, result.Decision);
    }

    private static MachineFile Machine(params ConditionGroupItem[] groups) => new()
    {
        Axes = { ["Axis:motion/z"] = 5 },
        Endpoints = { ["DI:door_closed"] = true },
        Variables = { ["feed.rate"] = 120.0, ["cell.ready"] = true, ["cell.mode"] = "Auto" },
        ConditionGroups = [.. groups]
    };

    /// <summary>
    /// Every group takes Stop as its decision and keeps the default match mode, All, the first enum
    /// value.
    /// </summary>
    private static ConditionGroupItem Group(string id, params SafetyConditionItem[] conditions)
        => new() { GroupId = id, Decision = SafetyDecision.Stop, Conditions = [.. conditions] };

    private static SafetyContext Request(string id)
        => new() { CheckType = SafetyCheckType.ConditionGroup, ConditionGroupIds = [id] };

    /// <summary>
    /// Checks DI:door_closed, which the machine holds as true, against expected true with the given
    /// operator.
    /// </summary>
    private static SafetyConditionItem Io(string op) => new()
    {
        Source = SafetyConditionSource.Io,
        Io = new() { HardwareId = "DI:door_closed", IoType = IoType.Di, Operator = op, ExpectedState = true }
    };

    /// <summary>
    /// The range is fixed at 0 to 50 for every axis condition; the expected value stays null unless
    /// given, as in the &lt; 10 case.
    /// </summary>
    private static SafetyConditionItem Axis(string op, double? expected = null) => new()
    {
        Source = SafetyConditionSource.Axis,
        Axis = new() { HardwareId = "Axis:motion/z", Operator = op, MinValue = 0, MaxValue = 50, ExpectedValue = expected }
    };

    /// <summary>
    /// The expected value is always text, and the value type tells how it is compared with the
    /// stored variable.
    /// </summary>
    private static SafetyConditionItem Var(string key, SafetyVariableValueType type, string op, string expected) => new()
    {
        Source = SafetyConditionSource.Variable,
        Variable = new() { Key = key, ValueType = type, Operator = op, ExpectedValue = expected }
    };
}

/*
 * Tests the axis rule on a machine where the x axis sits at a chosen position and the only monitor
 * rule flags x outside 0 to 300 mm. Each case starts the rule through Rig on a fresh machine and
 * asks it about a move of x, so no state carries from one case to the next.
 */
using Plugin.SafetyRule.Builtin.Rules;
using SDM.Core.Models;
using SDM.Host;

namespace Plugin.SafetyRule.Builtin.Tests;

public sealed class AxisSafetyRuleTests
{
    /// <summary>
    /// Row two: target 350 lies above Max 300, so the move stops and the reported value is the
    /// target with four decimals. Row three: target 150 is inside the range but the current
    /// position 400 is not, so the position is reported instead.
    /// </summary>
    [Theory]
    [InlineData(12.5, 150, SafetyDecision.Allow, null)]
    [InlineData(12.5, 350, SafetyDecision.Stop, "350.0000")]
    [InlineData(400, 150, SafetyDecision.Stop, "400.0000")]
    public async Task GatesTargetAndCurrentPositionBySafeRange(double position, double target, SafetyDecision decision, string? current)
    {
        var rule = await Rig.StartAsync<AxisSafetyRule>(Machine(position, Range()));

        var result = await rule.Check(Move(target));

        Assert.Equal((decision, current), (result.Decision, result.CurrentValue));
    }

    /// <summary>
    /// A move with no hardware path is expected to Block with a message key rather than take the
    /// configured Stop, even though target 350 lies outside the range.
    /// </summary>
    [Fact]
    public async Task BlocksMoveWithoutHardwarePath()
    {
        var rule = await Rig.StartAsync<AxisSafetyRule>(Machine(12.5, Range()));

        var result = await rule.Check(Move(350, path: null));

        Assert.Equal((SafetyDecision.Block, "SafetyRuleConfig.Reject.AxisMissingHardwareRef"), (result.Decision, result.Message));
    }

    /// <summary>
    /// Target 350 would breach the range on x, so an allowed result shows the rule did not apply.
    /// The rule is either disabled, or watches z (at 0), or watches an axis that the machine file
    /// lacks.
    /// </summary>
    [Theory]
    [InlineData(false, "Axis:motion/x")]
    [InlineData(true, "Axis:motion/z")]
    [InlineData(true, "Axis:motion/unknown")]
    public async Task PassesOverDisabledRulesAndRulesOfOtherAxes(bool enabled, string axis)
    {
        var range = Range(axis: axis);
        range.Enabled = enabled;
        var rule = await Rig.StartAsync<AxisSafetyRule>(Machine(12.5, range));

        Assert.True((await rule.Check(Move(350))).IsAllowed);
    }

    /// <summary>
    /// Pause, Stop, Fault and EmergencyStop pass through unchanged, while a configured Warn comes
    /// back as Block.
    /// </summary>
    [Theory]
    [InlineData(SafetyDecision.Pause, SafetyDecision.Pause)]
    [InlineData(SafetyDecision.Stop, SafetyDecision.Stop)]
    [InlineData(SafetyDecision.Fault, SafetyDecision.Fault)]
    [InlineData(SafetyDecision.EmergencyStop, SafetyDecision.EmergencyStop)]
    [InlineData(SafetyDecision.Warn, SafetyDecision.Block)]
    public async Task MapsConfiguredDecisionToResult(SafetyDecision configured, SafetyDecision decision)
    {
        var rule = await Rig.StartAsync<AxisSafetyRule>(Machine(12.5, Range(configured)));

        Assert.Equal(decision, (await rule.Check(Move(350))).Decision);
    }

    /// <summary>
    /// UseRange makes the condition a hit whenever the position is below Min or above Max, so 0 to
    /// 300 mm is the allowed band and Operator and Threshold play no part.
    /// </summary>
    private static MonitorRule Range(SafetyDecision decision = SafetyDecision.Stop, string axis = "Axis:motion/x")
        => Rig.Rule(decision, new MonitorCondition { Hardware = axis, UseRange = true, Min = 0, Max = 300 });

    /// <summary>
    /// Only x and z exist in the machine; z stays at 0, inside any range built here.
    /// </summary>
    private static MachineFile Machine(double position, MonitorRule rule)
        => new() { Axes = { ["Axis:motion/x"] = position, ["Axis:motion/z"] = 0 }, MonitorRules = [rule] };

    /// <summary>
    /// The path defaults to the x axis; passing null leaves the context with no hardware path at
    /// all.
    /// </summary>
    private static SafetyContext Move(double target, string? path = "Axis:motion/x")
        => new() { CheckType = SafetyCheckType.Axis, HardwarePath = path, TargetPosition = target };
}

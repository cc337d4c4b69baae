/*
 * Tests the I/O rule on a machine with a clamp output and a spindle analog output, each guarded by
 * one monitor rule. Most tests start the rule through Rig and then check a write context built by
 * Write. One test checks a rule that has not been started, to show that a missing hardware path is
 * refused either way.
 */
using Plugin.SafetyRule.Builtin.Rules;
using SDM.Core.Models;
using SDM.Host;

namespace Plugin.SafetyRule.Builtin.Tests;

public sealed class IoSafetyRuleTests
{
    [Theory]
    [InlineData(true, SafetyDecision.Allow)]
    [InlineData(false, SafetyDecision.EmergencyStop)]
    public async Task GatesDoWriteAgainstForbiddenState(bool requested, SafetyDecision decision)
    {
        var rule = await Rig.StartAsync<IoSafetyRule>(Machine());

        // Writing false to clamp matches the condition State = false on DO:clamp, so the test
        // expects that rule's EmergencyStop; writing true expects Allow.
        var result = await rule.Check(Write(IoType.Do, "clamp", "WriteDo", state: requested));

        Assert.Equal(decision, result.Decision);
    }

    [Theory]
    [InlineData(8000, SafetyDecision.Allow)]
    [InlineData(15000, SafetyDecision.Stop)]
    [InlineData(double.NaN, SafetyDecision.Stop)]
    public async Task GatesDaWriteAgainstValueCondition(double value, SafetyDecision decision)
    {
        var rule = await Rig.StartAsync<IoSafetyRule>(Machine());

        // The allowed range is 0 to 12000: 8000 lies inside and is allowed, 15000 lies outside and
        // gives Stop, and NaN is expected to be refused too.
        var result = await rule.Check(Write(IoType.Ao, "spindle", "WriteDa", value: value));

        Assert.Equal(decision, result.Decision);
    }

    [Fact]
    public async Task BlocksWriteWithoutHardwarePathEvenBeforeStart()
    {
        // Resolved but never started, unlike every other test here.
        var rule = Rig.Resolve<IoSafetyRule>(Machine());

        var result = await rule.Check(Write(IoType.Do, null, "WriteDo", state: false));

        Assert.Equal((SafetyDecision.Block, "SafetyRuleConfig.Reject.IoMissingHardwareRef"), (result.Decision, result.Message));
    }

    [Theory]
    [InlineData(IoType.Do, "ReadDo")]
    [InlineData(IoType.Di, "WriteDo")]
    public async Task PassesContextsThatAreNotWrites(IoType ioType, string operation)
    {
        var rule = await Rig.StartAsync<IoSafetyRule>(Machine());

        // A ReadDo operation, or a Di type with a write operation, is expected to pass even though
        // the requested state is false.
        Assert.True((await rule.Check(Write(ioType, "clamp", operation, state: false))).IsAllowed);
    }

    private static MachineFile Machine() => new()
    {
        Endpoints = { ["DO:clamp"] = true, ["AO:spindle"] = 0.0 },
        MonitorRules =
        [
            Rig.Rule(SafetyDecision.EmergencyStop, new MonitorCondition { Hardware = "DO:clamp", State = false }),
            Rig.Rule(SafetyDecision.Stop, new MonitorCondition { Hardware = "AO:spindle", UseRange = true, Min = 0, Max = 12000 })
        ]
    };

    private static SafetyContext Write(IoType ioType, string? path, string operation, bool? state = null, double? value = null) => new()
    {
        CheckType = SafetyCheckType.Io,
        HardwarePath = path,
        IoType = ioType,
        OperationDescription = operation,
        ExpectedState = state,
        AnalogValue = value
    };
}

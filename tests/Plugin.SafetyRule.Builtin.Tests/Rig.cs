using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Host;

namespace Plugin.SafetyRule.Builtin.Tests;

/// <summary>
/// Starts one rule of the plug-in, loaded as the host loads it, over a machine made in the test.
/// </summary>
internal static class Rig
{
    /// <summary>
    /// Not started. Other contexts pass until StartAsync, though a write without a path is already
    /// blocked.
    /// </summary>
    public static ISafetyRule Resolve<TRule>(MachineFile machine, ILogService? log = null)
        => (ISafetyRule)ModuleHost.Load(new BuiltinSafetyRulesModule(), machine, log).Resolve(typeof(TRule));

    public static async Task<ISafetyRule> StartAsync<TRule>(MachineFile machine, ILogService? log = null)
    {
        var rule = Resolve<TRule>(machine, log);
        await rule.StartAsync(CancellationToken.None);
        return rule;
    }

    public static Task<SafetyCheckResult> Check(this ISafetyRule rule, SafetyContext context)
        => rule.EvaluateAsync(context, CancellationToken.None);

    /// <summary>
    /// Every rule built here shares the Id "rule".
    /// </summary>
    public static MonitorRule Rule(SafetyDecision decision, params MonitorCondition[] conditions)
        => new() { Id = "rule", Conditions = [.. conditions], Safety = { Decision = decision } };
}

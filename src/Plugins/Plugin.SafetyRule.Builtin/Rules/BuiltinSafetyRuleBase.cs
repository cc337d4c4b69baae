using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Core.Models;

namespace Plugin.SafetyRule.Builtin.Rules;

/// <summary>
/// 内置安全规则基类：提供 Logger 引用与布尔状态管理的通用逻辑。
/// </summary>
public abstract class BuiltinSafetyRuleBase : ISafetyRule
{
    protected readonly ILogService Logger;
    /// <summary>
    /// Set by StartAsync, cleared by StopAsync and Dispose. Derived rules read it to decide whether
    /// to evaluate.
    /// </summary>
    protected bool Started;

    protected abstract string LogTag { get; }

    public abstract string RuleId { get; }
    public abstract string DisplayName { get; }
    public abstract SafetyCheckType? CheckType { get; }
    public virtual string Category => CheckType?.ToString() ?? string.Empty;

    public abstract Task StartAsync(CancellationToken ct);
    public abstract Task StopAsync(CancellationToken ct);
    public abstract SafetyCheckResult Evaluate(SafetyContext context, CancellationToken ct);

    /// <summary>
    /// Runs Evaluate synchronously and wraps its result in a completed task.
    /// </summary>
    public virtual Task<SafetyCheckResult> EvaluateAsync(SafetyContext context, CancellationToken ct)
        => Task.FromResult(Evaluate(context, ct));

    public virtual IReadOnlyList<SafetyContext> GetMonitoringContexts() => Array.Empty<SafetyContext>();

    protected BuiltinSafetyRuleBase(ILogService logger)
    {
        Logger = logger;
    }

    public virtual void Dispose() => Started = false;

    /// <summary>
    /// Any decision value not listed here falls back to Blocked.
    /// </summary>
    protected static SafetyCheckResult CreateResult(SafetyDecision decision, string message, string ruleId, string? currentValue)
        => decision switch
        {
            SafetyDecision.Pause => SafetyCheckResult.Pause(message, ruleId, currentValue),
            SafetyDecision.Stop => SafetyCheckResult.Stop(message, ruleId, currentValue),
            SafetyDecision.Fault => SafetyCheckResult.Fault(message, ruleId, currentValue),
            SafetyDecision.EmergencyStop => SafetyCheckResult.EmergencyStop(message, ruleId, currentValue),
            _ => SafetyCheckResult.Blocked(message, ruleId, currentValue),
        };
}

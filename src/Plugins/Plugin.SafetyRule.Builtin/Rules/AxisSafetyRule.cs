/*
 * Blocks axis commands when the target or current position triggers a configured hardware
 * condition. StartAsync reads the monitor rule catalog once through LoadRules. It keeps
 * BeforeCommand safety conditions whose hardware id resolves to an axis. Evaluate walks that list
 * for the context's hardware path. Before StartAsync, or after StopAsync, every request is allowed
 * because Started gates Evaluate and the list is cleared. The first triggered item decides the
 * result through CreateResult with the rule's configured decision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.SafetyRule.Builtin.Rules;

/// <summary>
/// Axis 安全规则：检查目标位置与当前位置是否落在配置的安全范围内。
/// </summary>
[Singleton<ISafetyRule>]
public sealed class AxisSafetyRule : BuiltinSafetyRuleBase
{
    private readonly IHardwareHandleTable _hardware;
    private readonly IMonitorRuleCatalog _catalog;

    protected override string LogTag => "SafetyRule.Axis";
    public override string RuleId => "SafetyRule.Axis";
    public override string DisplayName => "Axis Position Safety Rule";
    public override SafetyCheckType? CheckType => SafetyCheckType.Axis;

    /// <summary>
    /// Replaced wholesale by StartAsync and emptied by StopAsync and Dispose, so catalog changes
    /// only take effect after starting again.
    /// </summary>
    private List<GateItem> _rules = new();

    /// <summary>
    /// One entry per usable hardware condition, pairing the axis resolved at load time with the
    /// condition and its rule's message, enabled flag and decision.
    /// </summary>
    private sealed class GateItem
    {
        public string RuleId { get; init; } = string.Empty;
        public string HardwarePath { get; init; } = string.Empty;
        public IMotionAxis Axis { get; init; } = null!;
        public MonitorCondition Condition { get; init; } = new();
        public string Message { get; init; } = string.Empty;
        public bool Enabled { get; init; } = true;
        public SafetyDecision Decision { get; init; } = SafetyDecision.Fault;
    }

    public AxisSafetyRule(IHardwareHandleTable hardware, IMonitorRuleCatalog catalog, ILogService logger) : base(logger)
    {
        _hardware = hardware;
        _catalog = catalog;
    }

    public override Task StartAsync(CancellationToken ct)
    {
        _rules = LoadRules();
        Started = true;
        Logger.Info($"[{LogTag}] started, rules={_rules.Count}");
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken ct)
    {
        Started = false;
        _rules.Clear();
        return Task.CompletedTask;
    }

    public override SafetyCheckResult Evaluate(SafetyContext context, CancellationToken ct)
    {
        // Requests of other check types, and every request before start, pass without looking at
        // any rule.
        if (!Started || context.CheckType != SafetyCheckType.Axis)
            return SafetyCheckResult.Allowed;

        var target = context.TargetPosition;
        // Once started, an axis request without a hardware path is rejected even if no rule
        // targets any axis.
        if (string.IsNullOrWhiteSpace(context.HardwarePath))
            return SafetyCheckResult.Blocked("SafetyRuleConfig.Reject.AxisMissingHardwareRef", RuleId);

        foreach (var r in _rules)
        {
            // Paths match case-insensitively; disabled items stay in the list and are skipped here
            // rather than at load.
            if (!r.Enabled || !string.Equals(r.HardwarePath, context.HardwarePath, StringComparison.OrdinalIgnoreCase))
                continue;

            double current;
            // The current position is read before the target is examined, so a read failure
            // decides the result first, returning the rule's decision with detail
            // AXIS_READ_FAILURE.
            try
            {
                current = r.Axis.PositionMm;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[{LogTag}] Failed to read axis position: {r.Axis.Name} [{r.Axis.Key}], {ex.Message}");
                return CreateResult(r.Decision,
                    $"Axis read failed: {r.Axis.Name} [{r.Axis.Key}]",
                    r.RuleId,
                    "AXIS_READ_FAILURE");
            }

            // A true result from EvaluateNumber counts as a violation. The target is tested only
            // when the context carries one, but the current position is tested either way, so an
            // axis already outside its range blocks any command.
            if (target.HasValue && MonitorConditionEvaluator.EvaluateNumber(r.Condition, target.Value))
            {
                var msg = string.IsNullOrWhiteSpace(r.Message)
                    ? $"Axis {r.Axis.Name} [{r.Axis.Key}] target position out of safe range: {target.Value:F4}, valid range=[{r.Condition.Min:F4}, {r.Condition.Max:F4}]"
                    : r.Message;
                Logger.Warn($"[{LogTag}] {msg}");
                // The detail is the offending value in invariant F4 form, e.g. 12.5 becomes
                // 12.5000.
                return CreateResult(r.Decision, msg, r.RuleId, target.Value.ToString("F4", CultureInfo.InvariantCulture));
            }

            if (MonitorConditionEvaluator.EvaluateNumber(r.Condition, current))
            {
                var msg = string.IsNullOrWhiteSpace(r.Message)
                    ? $"Axis {r.Axis.Name} [{r.Axis.Key}] current position out of safe range: {current:F4}, valid range=[{r.Condition.Min:F4}, {r.Condition.Max:F4}]"
                    : r.Message;
                Logger.Warn($"[{LogTag}] {msg}");
                return CreateResult(r.Decision, msg, r.RuleId, current.ToString("F4", CultureInfo.InvariantCulture));
            }
        }

        return SafetyCheckResult.Allowed;
    }

    public override void Dispose()
    {
        base.Dispose();
        _rules.Clear();
    }

    /// <summary>
    /// Keeps only rules with a Safety section, BeforeCommand enforcement and a condition list, and
    /// within them only Hardware conditions; a null Rules collection counts as empty.
    /// </summary>
    private List<GateItem> LoadRules()
    {
        var list = new List<GateItem>();
        var catalog = _catalog.Load();
        foreach (var rule in catalog.Rules ?? new List<MonitorRule>())
        {
            if (rule?.Safety == null || rule.Enforcement != MonitorEnforcement.BeforeCommand || rule.Conditions == null)
                continue;

            foreach (var condition in rule.Conditions)
            {
                if (condition == null || condition.Kind != MonitorConditionKind.Hardware)
                    continue;

                var gate = TryBuildGateItem(rule, condition);
                if (gate != null)
                    list.Add(gate);
            }
        }

        return list;
    }

    private GateItem? TryBuildGateItem(MonitorRule rule, MonitorCondition condition)
    {
        // Hardware ids are trimmed before use. A blank id is logged as an error only when the rule
        // is enabled, and the condition is dropped either way.
        var hardware = condition.Hardware?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(hardware))
        {
            if (rule.Enabled)
                Logger.Error($"[{LogTag}] rule '{rule.Id}' condition '{condition.ConditionId}' skipped: HardwareId is required.");
            return null;
        }

        // Min greater than Max is rejected only when UseRange is set.
        if (condition.UseRange && condition.Min > condition.Max)
        {
            Logger.Warn($"[{LogTag}] rule '{rule.Id}' condition '{condition.ConditionId}' skipped: Min > Max");
            return null;
        }

        IMotionAxis axis;
        try
        {
            // Only InvalidOperationException is absorbed; any other exception from the lookup
            // leaves StartAsync.
            axis = _hardware.GetAxis(hardware);
        }
        catch (InvalidOperationException)
        {
            // A missing direct device must not block global monitor startup.
            return null;
        }

        return new GateItem
        {
            RuleId = rule.Id,
            HardwarePath = hardware,
            Axis = axis,
            Condition = condition,
            Message = rule.Safety.Message ?? string.Empty,
            Enabled = rule.Enabled,
            Decision = rule.Safety.Decision
        };
    }
}

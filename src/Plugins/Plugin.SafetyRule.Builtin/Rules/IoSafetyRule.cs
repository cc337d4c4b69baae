/*
 * Gates DO and DA writes against configured hardware conditions before they execute. StartAsync
 * builds the gate list from the monitor rule catalog, accepting only DO and AO resource keys. It
 * throws on references it cannot accept and, for enabled rules, on missing ones. Evaluate first
 * decides whether the request is a DO or DA write, then compares it with every enabled item for
 * the same key. DO writes test the requested state with EvaluateBool, and DA writes go through
 * EvaluateDaWrite. Non-write requests, and requests before start, are allowed; the first triggered
 * item decides the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Equipment.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.SafetyRule.Builtin.Rules;

/// <summary>
/// IO 安全规则：在 DO / DA 写操作执行前进行门禁检查
/// </summary>
[Singleton<ISafetyRule>]
public sealed class IoSafetyRule : BuiltinSafetyRuleBase
{
    private readonly IMonitorRuleCatalog _catalog;
    private readonly IEndpointDirectory? _endpoints;

    protected override string LogTag => "SafetyRule.Io";
    public override string RuleId => "SafetyRule.Io";
    public override string DisplayName => "IO Safety Rule";
    public override SafetyCheckType? CheckType => SafetyCheckType.Io;

    /// <summary>
    /// Replaced by StartAsync and emptied by StopAsync and Dispose. If LoadRules throws, the
    /// assignment never happens and Started is not set.
    /// </summary>
    private List<GateItem> _rules = new();

    private sealed class GateItem
    {
        public string RuleId { get; init; } = string.Empty;
        public string HardwarePath { get; init; } = string.Empty;
        public MonitorCondition Condition { get; init; } = new();
        public string DisplayName { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public bool Enabled { get; init; } = true;
        /// <summary>
        /// EmergencyStop applies only if Decision is left unset; TryBuildGateItem always copies the
        /// rule's decision.
        /// </summary>
        public SafetyDecision Decision { get; init; } = SafetyDecision.EmergencyStop;
    }

    public IoSafetyRule(IMonitorRuleCatalog catalog, ILogService logger, IEndpointDirectory? endpoints = null) : base(logger)
    {
        _catalog = catalog;
        _endpoints = endpoints;
    }

    public override Task StartAsync(CancellationToken ct)
    {
        _rules = LoadRules();
        Started = true;
        Logger.Info($"[{LogTag}] started, gateRules={_rules.Count}");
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
        if (context.CheckType != SafetyCheckType.Io)
            return SafetyCheckResult.Allowed;

        var isDaWrite = IsDaWriteCommand(context);
        var isDoWrite = IsDoWriteCommand(context);
        if (!isDaWrite && !isDoWrite)
            return SafetyCheckResult.Allowed;

        // This check sits before the Started test, so a DO or DA write without a hardware path is
        // rejected even while the rule is stopped.
        if (string.IsNullOrWhiteSpace(context.HardwarePath))
            return SafetyCheckResult.Blocked("SafetyRuleConfig.Reject.IoMissingHardwareRef", RuleId);

        if (!Started)
            return SafetyCheckResult.Allowed;

        foreach (var r in _rules)
        {
            if (!r.Enabled || !string.Equals(r.HardwarePath, context.HardwarePath, StringComparison.OrdinalIgnoreCase))
                continue;

            if (isDaWrite)
            {
                // A DA item that does not trigger moves on to the next item and never reaches the
                // DO check below.
                var daDecision = EvaluateDaWrite(r, context);
                if (daDecision is not null)
                    return daDecision;
                continue;
            }

            if (!isDoWrite)
                continue;

            // IsDoWriteCommand has already required ExpectedState to have a value.
            var requested = context.ExpectedState!.Value;
            if (MonitorConditionEvaluator.EvaluateBool(r.Condition, requested))
            {
                var msg = string.IsNullOrWhiteSpace(r.Message)
                    ? $"DO safety check failed: {r.DisplayName}, requested={requested} 会直接制造违规态"
                    : r.Message;
                Logger.Warn($"[{LogTag}] {msg}");
                return CreateResult(r.Decision, msg, r.RuleId, requested.ToString());
            }
        }

        return SafetyCheckResult.Allowed;
    }

    private SafetyCheckResult? EvaluateDaWrite(GateItem rule, SafetyContext context)
    {
        // A missing, NaN or infinite analog value blocks with the item's decision as soon as any
        // matching enabled item exists. The detail is then the value in G17 form, or null.
        if (context.AnalogValue is not { } analogValue || !double.IsFinite(analogValue))
        {
            var msg = string.IsNullOrWhiteSpace(rule.Message)
                ? $"DA safety check failed: {rule.DisplayName}, requested value is invalid"
                : rule.Message;
            Logger.Warn($"[{LogTag}] {msg}");
            return CreateResult(rule.Decision, msg, rule.RuleId, context.AnalogValue?.ToString("G17"));
        }

        if (MonitorConditionEvaluator.EvaluateNumber(rule.Condition, analogValue))
        {
            var msg = string.IsNullOrWhiteSpace(rule.Message)
                ? $"DA safety check failed: {rule.DisplayName}, requested={analogValue:G17} 命中阻断条件"
                : rule.Message;
            Logger.Warn($"[{LogTag}] {msg}");
            return CreateResult(rule.Decision, msg, rule.RuleId, analogValue.ToString("G17"));
        }

        return null;
    }

    public override void Dispose()
    {
        base.Dispose();
        _rules.Clear();
    }

    /// <summary>
    /// A DO write needs all three: IoType.Do, a requested state, and an operation description
    /// containing WriteDo in any case. A null description never matches.
    /// </summary>
    private static bool IsDoWriteCommand(SafetyContext context)
    {
        return context.IoType == IoType.Do
            && context.ExpectedState.HasValue
            && (context.OperationDescription?.Contains("WriteDo", StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// DA writes are recognized from IoType.Ao plus WriteDa in the description. No analog value is
    /// required here, so a missing value is caught later in EvaluateDaWrite.
    /// </summary>
    private static bool IsDaWriteCommand(SafetyContext context)
    {
        return context.IoType == IoType.Ao
            && (context.OperationDescription?.Contains("WriteDa", StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Keeps BeforeCommand safety rules that have conditions, and within them only Hardware
    /// conditions; a null Rules collection counts as empty.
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
        // Unlike the axis rule, a blank path on an enabled rule throws instead of being logged,
        // which aborts StartAsync.
        var hardware = condition.Hardware?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(hardware))
        {
            if (rule.Enabled)
                throw new InvalidOperationException($"IO hardware path is required: rule '{rule.Id}' condition '{condition.ConditionId}'");
            return null;
        }

        // Resource keys of kind DI or AI are ignored; only DO and AO keys produce items.
        if (MonitorRuleCatalogValidator.TryParseResourceKey(hardware, out var rawKind, out var rawKey))
        {
            if (rawKind is not ("DO" or "AO"))
                return null;

            // The lookup's return value is not used; if the lookup throws, the exception leaves
            // StartAsync.
            if (_endpoints is null)
                throw new InvalidOperationException($"Raw endpoint directory is not available: {hardware}");
            if (rawKind == "DO")
                _endpoints.Do(rawKey);
            else
                _endpoints.Ao(rawKey);

            // The item stores the parsed key, not the full reference, so context.HardwarePath must
            // carry that key to match. The rule name, or the key when the name is blank, becomes
            // the display name.
            return new GateItem
            {
                RuleId = rule.Id,
                HardwarePath = rawKey,
                Condition = condition,
                Message = rule.Safety.Message ?? string.Empty,
                Enabled = rule.Enabled,
                Decision = rule.Safety.Decision,
                DisplayName = string.IsNullOrWhiteSpace(rule.Name) ? rawKey : rule.Name!
            };
        }

        // Axis references are skipped silently. Anything that is neither a resource key nor an
        // axis reference throws.
        if (MonitorRuleCatalogValidator.TryParseAxisRef(hardware, out _))
            return null;

        throw new InvalidOperationException($"IO condition only accepts a resource key (DI|DO|AI|AO:key): {hardware}");
    }
}

/*
 * Blocks a command when a configured variable currently holds a value that triggers its condition.
 * StartAsync loads the catalog's BeforeCommand VariableValue conditions into a list. Once started,
 * Evaluate handles Var checks that carry a variable key. It reads each matching variable's present
 * value from IVariableService and tests it with TryEvaluate according to the condition's VarType.
 * The first triggered item returns the rule's decision; everything else is allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Core.Rules.Conditions;
using SDM.Core.Rules.Parsing;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.SafetyRule.Builtin.Rules;

/// <summary>
/// Var 安全规则：监控变量集合中的变量值，变量越界时触发安全动作。
/// </summary>
[Singleton<ISafetyRule>]
public sealed class VarSafetyRule : BuiltinSafetyRuleBase
{
    private readonly IVariableService _variables;
    private readonly IMonitorRuleCatalog _catalog;

    protected override string LogTag => "SafetyRule.Var";
    public override string RuleId => "SafetyRule.Var";
    public override string DisplayName => "Var Safety Rule";
    public override SafetyCheckType? CheckType => SafetyCheckType.Var;

    /// <summary>
    /// Replaced by StartAsync, emptied by StopAsync and Dispose.
    /// </summary>
    private List<GateItem> _rules = new();

    private sealed class GateItem
    {
        public string RuleId { get; init; } = string.Empty;
        public VariablePath VariablePath { get; init; } = VariablePath.Empty;
        public MonitorCondition Condition { get; init; } = new();
        public string Message { get; init; } = string.Empty;
        public bool Enabled { get; init; } = true;
        public SafetyDecision Decision { get; init; } = SafetyDecision.Pause;
    }

    public VarSafetyRule(IVariableService variables, IMonitorRuleCatalog catalog, ILogService logger) : base(logger)
    {
        _variables = variables;
        _catalog = catalog;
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
        if (!Started || context.CheckType != SafetyCheckType.Var)
            return SafetyCheckResult.Allowed;
        // Without a variable key there is nothing to match, so the request passes.
        if (string.IsNullOrEmpty(context.VariableKey))
            return SafetyCheckResult.Allowed;

        foreach (var r in _rules)
        {
            // Items match on the path text case-insensitively. The value tested is the one stored
            // in the variable service, not a value carried in the context.
            if (!r.Enabled || !string.Equals(r.VariablePath.Value, context.VariableKey, StringComparison.OrdinalIgnoreCase))
                continue;

            // An unknown variable skips the item rather than blocking.
            if (_variables.Get((string)r.VariablePath) is not { } snapshot)
                continue;

            // A value that cannot be converted to a number also skips the item, so an unreadable
            // numeric variable never blocks.
            if (!TryEvaluate(r.Condition, snapshot.Value, out var triggered, out var currentText) || !triggered)
                continue;

            var msg = string.IsNullOrWhiteSpace(r.Message)
                ? $"Variable {r.VariablePath.Value} safety check failed: current={currentText}"
                : r.Message;
            Logger.Warn($"[{LogTag}] {msg}");
            return CreateResult(r.Decision, msg, r.RuleId, currentText);
        }

        return SafetyCheckResult.Allowed;
    }

    /// <summary>
    /// Bool and Enum conditions always count as evaluated. Every other VarType falls through to the
    /// numeric path, which returns false only when the value will not convert to double.
    /// </summary>
    private static bool TryEvaluate(MonitorCondition condition, object? value, out bool triggered, out string currentText)
    {
        switch (condition.VarType)
        {
            case MonitorVarType.Bool:
            {
                var v = ValueParser.ParseBool(value, false);
                triggered = MonitorConditionEvaluator.EvaluateBool(condition, v);
                currentText = v.ToString();
                return true;
            }

            case MonitorVarType.Enum:
            {
                // A null value is compared as the empty string.
                var v = value?.ToString() ?? string.Empty;
                triggered = MonitorConditionEvaluator.EvaluateEnum(condition, v);
                currentText = v;
                return true;
            }
        }

        if (!ValueParser.TryToDouble(value, out var n))
        {
            triggered = false;
            currentText = value?.ToString() ?? string.Empty;
            return false;
        }

        triggered = MonitorConditionEvaluator.EvaluateNumber(condition, n);
        // The reported text is invariant F4, e.g. 3.14159 becomes 3.1416.
        currentText = n.ToString("F4", CultureInfo.InvariantCulture);
        return true;
    }

    public override void Dispose()
    {
        base.Dispose();
        _rules.Clear();
    }

    /// <summary>
    /// Loads VariableValue conditions from rules that have a Safety section, BeforeCommand
    /// enforcement and a condition list; a null Rules collection counts as empty.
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
                if (condition == null || condition.Kind != MonitorConditionKind.VariableValue)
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
        // A blank variable path is logged and dropped whether or not the rule is enabled.
        if (string.IsNullOrWhiteSpace(condition.VariablePath))
        {
            Logger.Error($"[{LogTag}] var rule '{rule.Id}' condition '{condition.ConditionId}' skipped: VariablePath is required.");
            return null;
        }

        // Integer and Number conditions must use a range or name an operator; a condition with
        // neither is dropped at load.
        if (condition.VarType is (MonitorVarType.Integer or MonitorVarType.Number)
            && !condition.UseRange
            && condition.Operator == ComparisonOperator.None)
        {
            Logger.Error($"[{LogTag}] var rule '{rule.Id}' condition '{condition.ConditionId}' has unknown comparison operator; " +
                         "skipped to avoid a silently blocking/allowing safety rule.");
            return null;
        }

        return new GateItem
        {
            RuleId = rule.Id,
            VariablePath = new VariablePath(condition.VariablePath),
            Condition = condition,
            Message = rule.Safety.Message ?? string.Empty,
            Enabled = rule.Enabled,
            Decision = rule.Safety.Decision
        };
    }
}

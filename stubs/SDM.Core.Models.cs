// Stand-in for the host SDK's models (SDM.Core.Models), which no registry serves here.
using SDM.Core.Resources;
using SDM.Core.Rules.Conditions;

namespace SDM.Core.Models;

/// <summary>
/// The kind of command a safety check guards.
/// </summary>
public enum SafetyCheckType
{
    Axis,
    Io,
    Var,
    ConditionGroup
}

/// <summary>
/// What a safety check decides, from weakest to strongest.
/// </summary>
public enum SafetyDecision
{
    Allow,
    Warn,
    Limit,
    Block,
    Pause,
    Stop,
    Fault,
    EmergencyStop
}

/// <summary>
/// The kind of an IO endpoint; Di/Do/Ai/Ao name the same values.
/// </summary>
public enum IoType
{
    Input,
    Output,
    AnalogInput,
    AnalogOutput,
    Di = Input,
    Do = Output,
    Ai = AnalogInput,
    Ao = AnalogOutput
}

/// <summary>
/// A command about to run, as the host hands it to the safety rules.
/// </summary>
public sealed class SafetyContext
{
    public SafetyCheckType CheckType { get; init; }
    public string? HardwarePath { get; init; }
    public double? TargetPosition { get; init; }
    public string? VariableKey { get; init; }
    public IoType? IoType { get; init; }
    public bool? ExpectedState { get; init; }
    public double? AnalogValue { get; init; }
    public string? OperationDescription { get; init; }
    public IReadOnlyList<string> ConditionGroupIds { get; init; } = [];
    public string? SectionName { get; init; }
}

/// <summary>
/// The outcome of a safety check.
/// </summary>
public sealed class SafetyCheckResult
{
    public SafetyDecision Decision { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? RuleId { get; init; }
    public string? CurrentValue { get; init; }
    public bool IsAllowed => Decision == SafetyDecision.Allow;

    public static SafetyCheckResult Allowed { get; } = new();

    public static SafetyCheckResult Blocked(string message, string ruleId, string? currentValue = null)
        => Create(SafetyDecision.Block, message, ruleId, currentValue);

    public static SafetyCheckResult Pause(string message, string ruleId, string? currentValue)
        => Create(SafetyDecision.Pause, message, ruleId, currentValue);

    public static SafetyCheckResult Stop(string message, string ruleId, string? currentValue)
        => Create(SafetyDecision.Stop, message, ruleId, currentValue);

    public static SafetyCheckResult Fault(string message, string ruleId, string? currentValue)
        => Create(SafetyDecision.Fault, message, ruleId, currentValue);

    public static SafetyCheckResult EmergencyStop(string message, string ruleId, string? currentValue)
        => Create(SafetyDecision.EmergencyStop, message, ruleId, currentValue);

    private static SafetyCheckResult Create(SafetyDecision decision, string message, string ruleId, string? currentValue)
        => new() { Decision = decision, Message = message, RuleId = ruleId, CurrentValue = currentValue };
}

/// <summary>
/// When a monitor rule is enforced.
/// </summary>
public enum MonitorEnforcement
{
    BeforeCommand,
    Continuous
}

/// <summary>
/// What a monitor condition watches.
/// </summary>
public enum MonitorConditionKind
{
    Hardware,
    VariableValue
}

/// <summary>
/// The value type of a watched variable.
/// </summary>
public enum MonitorVarType
{
    Number,
    Integer,
    Bool,
    Enum
}

/// <summary>
/// The configured monitor rules.
/// </summary>
public sealed class MonitorRuleCatalog
{
    public List<MonitorRule> Rules { get; set; } = [];
}

/// <summary>
/// A monitor rule: conditions that describe a violation, and what to do on it.
/// </summary>
public sealed class MonitorRule
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public bool Enabled { get; set; } = true;
    public MonitorEnforcement Enforcement { get; set; }
    public List<MonitorCondition>? Conditions { get; set; }
    public MonitorSafetyAction Safety { get; set; } = new();
}

/// <summary>
/// What a monitor rule does when a condition is hit.
/// </summary>
public sealed class MonitorSafetyAction
{
    public string? Message { get; set; }
    public SafetyDecision Decision { get; set; }
}

/// <summary>
/// One violation condition of a monitor rule.
/// </summary>
public sealed class MonitorCondition
{
    public string ConditionId { get; set; } = string.Empty;
    public MonitorConditionKind Kind { get; set; }
    public string? Hardware { get; set; }
    public string? VariablePath { get; set; }
    public MonitorVarType VarType { get; set; }
    public bool UseRange { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public ComparisonOperator Operator { get; set; }
    public double Threshold { get; set; }
    public bool State { get; set; }
    public string? EnumValue { get; set; }
}

/// <summary>
/// Tells whether a value hits a monitor condition.
/// </summary>
public static class MonitorConditionEvaluator
{
    /// <summary>
    /// Hit when the value lies outside [Min, Max] with a range, else when <c>value Operator Threshold</c> holds.
    /// </summary>
    public static bool EvaluateNumber(MonitorCondition condition, double value)
        => condition.UseRange
            ? value < condition.Min || value > condition.Max
            : condition.Operator.Evaluate(value, condition.Threshold, 0);

    public static bool EvaluateBool(MonitorCondition condition, bool value)
        => value == condition.State;

    public static bool EvaluateEnum(MonitorCondition condition, string value)
        => string.Equals(value, condition.EnumValue, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Reads the hardware references of monitor conditions.
/// </summary>
public static class MonitorRuleCatalogValidator
{
    /// <summary>
    /// Reads <c>DI|DO|AI|AO:key</c>; the kind comes back in upper case.
    /// </summary>
    public static bool TryParseResourceKey(string? text, out string kind, out string key)
    {
        var ok = ResourceRef.TryParse(text, out var parsed)
            && parsed.Kind != ResourceKind.Axis;
        kind = ok ? parsed!.Kind.ToString().ToUpperInvariant() : string.Empty;
        key = ok ? parsed!.Key : string.Empty;
        return ok;
    }

    /// <summary>
    /// Reads <c>Axis:path</c>.
    /// </summary>
    public static bool TryParseAxisRef(string? text, out ResourceRef? axisRef)
    {
        axisRef = ResourceRef.TryParse(text, out var parsed)
            && parsed.Kind == ResourceKind.Axis ? parsed : null;
        return axisRef != null;
    }
}

/// <summary>
/// How the conditions of a group combine.
/// </summary>
public enum SafetyConditionMatchMode
{
    All,
    Any
}

/// <summary>
/// Where a group condition reads its value.
/// </summary>
public enum SafetyConditionSource
{
    None,
    Io,
    Axis,
    Variable
}

/// <summary>
/// Which value of an axis a group condition reads.
/// </summary>
public enum SafetyAxisMetric
{
    Position
}

/// <summary>
/// The value type of a group's variable condition.
/// </summary>
public enum SafetyVariableValueType
{
    Number,
    Boolean,
    String
}

/// <summary>
/// A named group of conditions that must hold before a step runs.
/// </summary>
public sealed class ConditionGroupItem
{
    public string GroupId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Message { get; set; }
    public bool Enabled { get; set; } = true;
    public SafetyConditionMatchMode MatchMode { get; set; }
    public SafetyDecision Decision { get; set; }
    public List<SafetyConditionItem> Conditions { get; set; } = [];
}

/// <summary>
/// One condition of a group; the config of its source is set.
/// </summary>
public sealed class SafetyConditionItem
{
    public string? ConditionId { get; set; }
    public SafetyConditionSource Source { get; set; }
    public IoConditionCfg? Io { get; set; }
    public AxisConditionCfg? Axis { get; set; }
    public VariableConditionCfg? Variable { get; set; }
}

/// <summary>
/// A digital endpoint that must be in a state.
/// </summary>
public sealed class IoConditionCfg
{
    public string? HardwareId { get; set; }
    public IoType IoType { get; set; }
    public string Operator { get; set; } = string.Empty;
    public bool ExpectedState { get; set; }
}

/// <summary>
/// An axis position that must lie in, or outside, a range or compare with a value.
/// </summary>
public sealed class AxisConditionCfg
{
    public string HardwareId { get; set; } = string.Empty;
    public SafetyAxisMetric Metric { get; set; }
    public string Operator { get; set; } = string.Empty;
    public double Precision { get; set; }
    public string Unit { get; set; } = string.Empty;
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public double? ExpectedValue { get; set; }
}

/// <summary>
/// A variable that must compare with a value.
/// </summary>
public sealed class VariableConditionCfg
{
    public string Key { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string ExpectedValue { get; set; } = string.Empty;
    public double Precision { get; set; }
    public SafetyVariableValueType ValueType { get; set; }
}

/// <summary>
/// A piece of hardware the host hands out.
/// </summary>
public interface IHardwareHandle
{
    string Name { get; }

    string Key { get; }
}

/// <summary>
/// A digital input.
/// </summary>
public interface IDigitalInput : IHardwareHandle
{
    bool Read();
}

/// <summary>
/// A digital output.
/// </summary>
public interface IDigitalOutput : IHardwareHandle
{
    bool Read();
}

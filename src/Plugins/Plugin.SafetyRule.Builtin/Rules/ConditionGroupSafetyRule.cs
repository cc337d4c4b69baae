/*
 * Checks configured condition groups against live hardware and variable values to decide whether a
 * requested operation may proceed. Each group is a set of IO, axis-position and variable checks.
 * StartAsync loads the groups once from the catalog, validates them, trims and defaults their
 * fields in place, and indexes them by id ignoring case. StopAsync and Dispose clear that state.
 * EvaluateAsync works out which group ids the context asks for and evaluates each enabled group by
 * reading every condition and combining the results under the group's match mode. It keeps the
 * most severe failure across groups, blocks on unknown ids, and turns read errors into unmet
 * conditions instead of exceptions.
 */
using System.Globalization;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Core.Resources;
using SDM.Core.Rules.Conditions;
using SDM.Core.Rules.Parsing;
using SDM.Equipment.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;

namespace Plugin.SafetyRule.Builtin.Rules;

/// <summary>
/// 条件组安全规则。
/// </summary>
[Singleton<ISafetyRule>]
public sealed class ConditionGroupSafetyRule : BuiltinSafetyRuleBase
{
    /// <summary>
    /// Handle table that resolves axis ResourceRefs for axis conditions, both when a group is
    /// validated and on every evaluation.
    /// </summary>
    private readonly IHardwareHandleTable _hardware;
    /// <summary>
    /// Variable lookup service; variable conditions read its current snapshot by key each time a
    /// group is evaluated.
    /// </summary>
    private readonly IVariableService     _variables;
    /// <summary>
    /// Source of group definitions, read once per StartAsync.
    /// </summary>
    private readonly IConditionGroupCatalog _groupCatalog;
    /// <summary>
    /// Optional endpoint directory for IO conditions; when it is null every IO binding throws, so
    /// any group with an IO condition fails validation and is skipped at load.
    /// </summary>
    private readonly IEndpointDirectory? _endpoints;

    protected override string LogTag => "SafetyRule.ConditionGroup";

    /// <inheritdoc/>
    public override string RuleId => "SafetyRule.ConditionGroup";

    /// <inheritdoc/>
    public override string DisplayName => "Condition Group Safety Rule";

    /// <inheritdoc/>
    public override string Category => "ConditionGroup";

    /// <inheritdoc/>
    public override SafetyCheckType? CheckType => SafetyCheckType.ConditionGroup;

    /// <summary>
    /// Validated groups in catalog order; replaced on each start and emptied on stop or dispose.
    /// </summary>
    private List<ConditionGroupItem> _groups = [];
    /// <summary>
    /// Case-insensitive index used by EvaluateAsync, so a request for "door" finds a group loaded
    /// as "Door".
    /// </summary>
    private Dictionary<string, ConditionGroupItem> _groupsById = new(StringComparer.OrdinalIgnoreCase);

    public ConditionGroupSafetyRule(
        IHardwareHandleTable hardware,
        IVariableService variables,
        IConditionGroupCatalog groupCatalog,
        ILogService logger,
        IEndpointDirectory? endpoints = null)
        : base(logger)
    {
        _hardware = hardware;
        _variables = variables;
        _groupCatalog = groupCatalog;
        _endpoints = endpoints;
    }

    /// <summary>
    /// Each start reloads from the catalog, so catalog edits take effect only after the rule is
    /// started again.
    /// </summary>
    public override Task StartAsync(CancellationToken ct)
    {
        _groups = LoadGroups();
        // GroupBy with First keeps the first of any ids that are equal ignoring case; LoadGroups
        // has already dropped such duplicates, so this only keeps ToDictionary from hitting a key
        // clash.
        _groupsById = _groups
            .GroupBy(group => group.GroupId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Set only after the index is built, because EvaluateAsync allows everything while Started
        // is false.
        Started = true;
        Logger.Info($"[{LogTag}] started, groups={_groups.Count}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clearing the lists here means a later StartAsync rebuilds everything from the catalog.
    /// </summary>
    public override Task StopAsync(CancellationToken ct)
    {
        Started = false;
        _groups.Clear();
        _groupsById.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The async path always returns an already completed Task.FromResult, so waiting on it here
    /// returns at once.
    /// </summary>
    public override SafetyCheckResult Evaluate(SafetyContext context, CancellationToken ct)
        => EvaluateAsync(context, ct).GetAwaiter().GetResult();

    public override Task<SafetyCheckResult> EvaluateAsync(SafetyContext context, CancellationToken ct)
    {
        // Before start or after stop there are no groups, and every request is let through.
        if (!Started)
            return Task.FromResult(SafetyCheckResult.Allowed);

        var requestedGroupIds = ResolveRequestedGroupIds(context);
        // An empty request set means this context names no group, so nothing is checked.
        if (requestedGroupIds.Count == 0)
            return Task.FromResult(SafetyCheckResult.Allowed);

        SafetyCheckResult? worst = null;
        foreach (var groupId in requestedGroupIds)
        {
            // Cancellation is checked between groups, so a cancelled evaluation throws instead of
            // returning a partial verdict.
            ct.ThrowIfCancellationRequested();

            if (!_groupsById.TryGetValue(groupId, out var group))
            {
                // 被请求条件组不存在：返回确定的 Blocked，不得静默 Allow。
                // 不提前短路，聚合其余已请求组，由 PickStronger 最强者胜出返回。
                worst = PickStronger(worst,
                    SafetyCheckResult.Blocked("Condition group not found: " + groupId, RuleId));
                continue;
            }

            // Disabled groups that passed validation stay loaded but contribute nothing, so a
            // request naming only disabled groups is allowed.
            if (!group.Enabled) continue;

            var result = EvaluateGroup(group);
            // Allowed results are ignored and only failures compete in PickStronger; for example,
            // a Warn from one group and a Block from another yield the Block.
            if (!result.IsAllowed)
                // 取最强判定；不提前短路，继续聚合其余已请求组。
                worst = PickStronger(worst, result);
        }

        // worst stays null only when every requested group was found and was either disabled or
        // satisfied.
        return Task.FromResult(worst ?? SafetyCheckResult.Allowed);
    }

    /// <summary>
    /// 返回空列表：条件组不提供监视上下文。
    /// </summary>
    public override IReadOnlyList<SafetyContext> GetMonitoringContexts()
        => Array.Empty<SafetyContext>();

    /// <summary>
    /// Clears the group data after base disposal so nothing is left in the instance.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        _groups.Clear();
        _groupsById.Clear();
    }

    /// <summary>
    /// Returns only groups that validated and whose trimmed id was not seen earlier; a catalog
    /// exception or a null list gives an empty list, which leaves the rule started with nothing to
    /// evaluate.
    /// </summary>
    private List<ConditionGroupItem> LoadGroups()
    {
        IReadOnlyList<ConditionGroupItem> loaded;
        try
        {
            loaded = _groupCatalog.ListGroups();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[{LogTag}] condition group catalog load failed: {ex.Message}");
            return [];
        }

        if (loaded == null) return [];

        var validGroups = new List<ConditionGroupItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in loaded)
        {
            // 停用组跳过时只记 Debug（不污染日志）；无效组（字段/目标/重复）仍告警。
            if (!TryValidateGroup(group, out var reason))
            {
                // A null group has no Enabled flag, so it takes the Warn branch.
                if (group != null && !group.Enabled)
                    Logger.Debug($"[{LogTag}] disabled group '{group.GroupId}' skipped (not evaluated): {reason}");
                else
                    Logger.Warn($"[{LogTag}] group '{group?.GroupId}' skipped: {reason}");
                continue;
            }

            // Runs after validation has trimmed GroupId, so " A" and "a" count as the same id and
            // the first occurrence wins.
            if (!seen.Add(group!.GroupId))
            {
                Logger.Warn($"[{LogTag}] group '{group.GroupId}' skipped: duplicate GroupId");
                continue;
            }

            validGroups.Add(group);
        }

        return validGroups;
    }

    /// <summary>
    /// Validates and normalizes in place. It trims GroupId, Name and Message, then checks the match
    /// mode and each condition in order. It stops at the first failure with an index-tagged reason
    /// such as "condition[2] invalid: Source is invalid".
    /// </summary>
    private bool TryValidateGroup(ConditionGroupItem? group, out string reason)
    {
        if (group == null)
        {
            reason = "group is null";
            return false;
        }

        if (string.IsNullOrWhiteSpace(group.GroupId))
        {
            reason = "GroupId is required";
            return false;
        }

        // Trimming writes back to the catalog's object, so the stored id and the duplicate check
        // both use the trimmed form.
        group.GroupId = group.GroupId.Trim();
        group.Name = group.Name?.Trim() ?? string.Empty;
        group.Message = group.Message?.Trim() ?? string.Empty;

        // Enum.IsDefined rejects numeric values outside the enum's named members, which a cast or
        // deserializer can still place in the field.
        if (!Enum.IsDefined(typeof(SafetyConditionMatchMode), group.MatchMode))
        {
            reason = "MatchMode is invalid";
            return false;
        }

        // An empty group would make All trivially true and Any always false, so it is refused.
        if (group.Conditions == null || group.Conditions.Count == 0)
        {
            reason = "at least one condition is required";
            return false;
        }

        for (var i = 0; i < group.Conditions.Count; i++)
        {
            if (!TryValidateCondition(group.Conditions[i], out var conditionReason))
            {
                reason = $"condition[{i}] invalid: {conditionReason}";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Trims ConditionId and rejects None or undefined sources. It then hands off to the per-source
    /// validator, which also normalizes that source's config.
    /// </summary>
    private bool TryValidateCondition(SafetyConditionItem? condition, out string reason)
    {
        if (condition == null)
        {
            reason = "condition is null";
            return false;
        }

        condition.ConditionId = condition.ConditionId?.Trim() ?? string.Empty;
        if (!Enum.IsDefined(typeof(SafetyConditionSource), condition.Source) || condition.Source == SafetyConditionSource.None)
        {
            reason = "Source is invalid";
            return false;
        }

        switch (condition.Source)
        {
            case SafetyConditionSource.Io:
                return ValidateIoCondition(condition.Io, out reason);
            case SafetyConditionSource.Axis:
                return ValidateAxisCondition(condition.Axis, out reason);
            case SafetyConditionSource.Variable:
                return ValidateVariableCondition(condition.Variable, out reason);
            default:
                reason = "Source is unsupported";
                return false;
        }
    }

    private bool ValidateIoCondition(IoConditionCfg? condition, out string reason)
    {
        if (condition == null)
        {
            reason = "Io config is required";
            return false;
        }

        if (!Enum.IsDefined(typeof(IoType), condition.IoType))
        {
            reason = "IoType is invalid";
            return false;
        }

        if (string.IsNullOrWhiteSpace(condition.HardwareId))
        {
            reason = "HardwareId is required";
            return false;
        }

        // 仅 endpoint path（DI/DO/AI/AO:path）。
        if (!MonitorRuleCatalogValidator.TryParseResourceKey(condition.HardwareId.Trim(), out _, out _))
        {
            reason = "HardwareId is not a valid endpoint path (DI|DO|AI|AO:path): " + condition.HardwareId;
            return false;
        }

        // Binding here applies the endpoint-directory, key-format and IoType/kind checks, and any
        // thrown message becomes the rejection reason.
        try
        {
            _ = BindIoCondition(condition);
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }

        // An empty operator defaults to "=", so an IO condition that sets only ExpectedState means
        // "equals".
        condition.Operator = string.IsNullOrWhiteSpace(condition.Operator) ? "=" : condition.Operator.Trim();
        if (!IsBooleanOperator(condition.Operator))
        {
            reason = "Operator must be =, ==, != or <>";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    private bool ValidateAxisCondition(AxisConditionCfg? condition, out string reason)
    {
        if (condition == null)
        {
            reason = "Axis config is required";
            return false;
        }

        if (string.IsNullOrWhiteSpace(condition.HardwareId))
        {
            reason = "HardwareId is required";
            return false;
        }

        // 绑定期仅 ResourceRef（Axis:motion/x）。
        if (!MonitorRuleCatalogValidator.TryParseAxisRef(condition.HardwareId.Trim(), out _))
        {
            reason = "HardwareId is not a valid Axis ResourceRef: " + condition.HardwareId;
            return false;
        }

        // The axis is resolved once here and the result is discarded; EvaluateAxisCondition binds
        // again on every check.
        _ = BindAxisCondition(condition);

        if (!Enum.IsDefined(typeof(SafetyAxisMetric), condition.Metric))
        {
            reason = "Metric is invalid";
            return false;
        }

        // Defaults are applied: operator InRange, precision 0.001 when zero or negative, and unit
        // mm.
        condition.Operator = string.IsNullOrWhiteSpace(condition.Operator) ? "InRange" : condition.Operator.Trim();
        condition.Precision = condition.Precision <= 0 ? 0.001 : condition.Precision;
        condition.Unit = string.IsNullOrWhiteSpace(condition.Unit) ? "mm" : condition.Unit.Trim();

        // Range operators need both bounds with Min <= Max, for example [0, 100], and equal bounds
        // such as [5, 5] are accepted. Every other operator must parse as a comparison and needs
        // ExpectedValue instead.
        if (IsRangeOperator(condition.Operator))
        {
            if (!condition.MinValue.HasValue || !condition.MaxValue.HasValue)
            {
                reason = "MinValue and MaxValue are required for range operator";
                return false;
            }

            if (condition.MinValue.Value > condition.MaxValue.Value)
            {
                reason = "MinValue must be <= MaxValue";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        if (ComparisonOperatorExtensions.Parse(condition.Operator) == ComparisonOperator.Unknown)
        {
            reason = "Operator is invalid";
            return false;
        }

        if (!condition.ExpectedValue.HasValue)
        {
            reason = "ExpectedValue is required";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Static because variable conditions need no hardware. The key is checked only for presence,
    /// not existence, so a missing variable shows up only at evaluation time.
    /// </summary>
    private static bool ValidateVariableCondition(VariableConditionCfg? condition, out string reason)
    {
        if (condition == null)
        {
            reason = "Variable config is required";
            return false;
        }

        // Normalization runs before the checks, so the stored config is trimmed and defaulted even
        // when a later check fails.
        condition.Key = condition.Key?.Trim() ?? string.Empty;
        condition.Operator = string.IsNullOrWhiteSpace(condition.Operator) ? "=" : condition.Operator.Trim();
        condition.ExpectedValue = condition.ExpectedValue?.Trim() ?? string.Empty;
        condition.Precision = condition.Precision <= 0 ? 0.001 : condition.Precision;

        if (string.IsNullOrWhiteSpace(condition.Key))
        {
            reason = "Variable key is required";
            return false;
        }

        if (!Enum.IsDefined(typeof(SafetyVariableValueType), condition.ValueType))
        {
            reason = "ValueType is invalid";
            return false;
        }

        // Number conditions need a comparison operator and an invariant-culture numeric
        // ExpectedValue such as "1.5"; all other value types accept only the four equality
        // operators.
        if (condition.ValueType == SafetyVariableValueType.Number)
        {
            if (ComparisonOperatorExtensions.Parse(condition.Operator) == ComparisonOperator.Unknown)
            {
                reason = "Operator is invalid";
                return false;
            }

            if (!double.TryParse(condition.ExpectedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                reason = "ExpectedValue must be numeric";
                return false;
            }
        }
        else
        {
            if (!IsBooleanOperator(condition.Operator))
            {
                reason = "Operator must be =, ==, != or <>";
                return false;
            }

            // String conditions accept any ExpectedValue, including an empty one.
            if (condition.ValueType == SafetyVariableValueType.Boolean &&
                !TryParseBool(condition.ExpectedValue, out _))
            {
                reason = "ExpectedValue must be boolean";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Reads every condition even when the outcome is already decided, so the failure details list
    /// all unmet conditions.
    /// </summary>
    private SafetyCheckResult EvaluateGroup(ConditionGroupItem group)
    {
        var evaluations = group.Conditions
            .Select(EvaluateCondition)
            .ToList();

        if (IsSatisfied(group.MatchMode, evaluations))
            return SafetyCheckResult.Allowed;

        // When an Any group fails, every condition has failed, so all of them appear in the
        // message.
        var failed = evaluations.Where(evaluation => !evaluation.IsSatisfied).ToList();
        var violation = BuildViolationMessage(group, failed);
        var current = BuildCurrentValue(failed);
        Logger.Warn($"[{LogTag}] {violation}");
        // The group's configured Decision, not a fixed Block, sets how strong the failing result
        // is.
        return CreateResult(group.Decision, violation, group.GroupId, current);
    }

    /// <summary>
    /// Loaded groups have passed TryValidateCondition, so only the three handled sources reach
    /// here; the default arm returns a failing evaluation rather than throwing.
    /// </summary>
    private ConditionEvaluation EvaluateCondition(SafetyConditionItem condition)
        => condition.Source switch
        {
            SafetyConditionSource.Io       => EvaluateIoCondition(condition.Io),
            SafetyConditionSource.Axis     => EvaluateAxisCondition(condition.Axis),
            SafetyConditionSource.Variable => EvaluateVariableCondition(condition.Variable),
            _                              => ConditionEvaluation.NotSatisfied("Unsupported condition source: " + condition.Source),
        };

    /// <summary>
    /// Compares a digital read against ExpectedState. Only digital input and output handles are
    /// read; any other handle type throws and, like any binding or read error, becomes a
    /// NotSatisfied result carrying the message.
    /// </summary>
    private ConditionEvaluation EvaluateIoCondition(IoConditionCfg? condition)
    {
        try
        {
            var handle = BindIoCondition(condition!);
            bool currentValue = handle switch
            {
                IDigitalOutput output => output.Read(),
                IDigitalInput input => input.Read(),
                _ => throw new InvalidOperationException("Unsupported IO condition hardware object.")
            };
            var expectedValue = condition.ExpectedState;
            var satisfied = EvaluateBoolean(condition.Operator, currentValue, expectedValue);
            var detail = $"IO {condition.IoType} {handle.Name} [{handle.Key}] actual={currentValue}, expected {condition.Operator} {expectedValue}";
            return satisfied ? ConditionEvaluation.Satisfied(detail) : ConditionEvaluation.NotSatisfied(detail);
        }
        catch (Exception ex)
        {
            return ConditionEvaluation.NotSatisfied($"IO {condition.IoType} {condition.HardwareId}: read failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Compares the axis PositionMm against either a range or a single expected value; Unit plays
    /// no part in the comparison.
    /// </summary>
    private ConditionEvaluation EvaluateAxisCondition(AxisConditionCfg? condition)
    {
        try
        {
            var axis = BindAxisCondition(condition!);
            var value = axis.PositionMm;
            bool satisfied;
            string detailConstraint;
            if (IsRangeOperator(condition.Operator))
            {
                var min = condition.MinValue!.Value;
                var max = condition.MaxValue!.Value;
                // Bounds are inclusive for InRange and exclusive for OutsideRange. With [0, 100],
                // a position of 100.0 satisfies InRange and fails OutsideRange.
                satisfied = IsInRangeOperator(condition.Operator)
                    ? value >= min && value <= max
                    : value < min || value > max;
                detailConstraint = $"{condition.Operator} [{FormatDouble(min)}, {FormatDouble(max)}]";
            }
            else
            {
                var expected = condition.ExpectedValue!.Value;
                // Precision is handed to the parsed operator's Evaluate together with the position
                // and the expected value.
                satisfied = ComparisonOperatorExtensions.Parse(condition.Operator)
                    .Evaluate(value, expected, condition.Precision);
                detailConstraint = $"{condition.Operator} {FormatDouble(expected)}";
            }

            var detail = $"Axis {axis.Name} [{axis.Key}] position={FormatDouble(value)}, expected {detailConstraint}";
            return satisfied
                ? ConditionEvaluation.Satisfied(detail)
                : ConditionEvaluation.NotSatisfied(detail);
        }
        catch (Exception ex)
        {
            return ConditionEvaluation.NotSatisfied($"Axis {condition.HardwareId}: position read failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks that the directory exists, that HardwareId parses as kind:key, and that the kind fits
    /// IoType, then returns the endpoint for that kind. Each failed check throws
    /// InvalidOperationException.
    /// </summary>
    private IHardwareHandle BindIoCondition(IoConditionCfg condition)
    {
        var raw = condition.HardwareId?.Trim() ?? string.Empty;
        if (_endpoints == null)
            throw new InvalidOperationException(
                $"Hardware resource directory is not available: {raw}");

        // IO 条件只接受 DI|DO|AI|AO:key。
        if (!MonitorRuleCatalogValidator.TryParseResourceKey(raw, out var kind, out var key))
            throw new InvalidOperationException(
                $"IO condition only accepts a resource key (DI|DO|AI|AO:key): {raw}");

        // Input must map to DI, Output to DO and AnalogOutput to AO.
        if ((condition.IoType == IoType.Output && kind != "DO") ||
            (condition.IoType == IoType.Input && kind != "DI") ||
            (condition.IoType == IoType.AnalogOutput && kind != "AO"))
            throw new InvalidOperationException(
                $"Hardware endpoint type mismatch: {raw} / {condition.IoType}");

        return kind switch
        {
            "DI" => _endpoints.Di(key!),
            "DO" => _endpoints.Do(key!),
            "AI" => _endpoints.Ai(key!),
            "AO" => _endpoints.Ao(key!),
            _ => throw new InvalidOperationException("Unsupported endpoint kind: " + raw)
        };
    }

    private IMotionAxis BindAxisCondition(AxisConditionCfg condition)
    {
        var parsedRef = ParseHardwareRef(condition.HardwareId, ResourceKind.Axis);
        return _hardware.GetAxis(parsedRef);
    }

    /// <summary>
    /// Rejects a ref of another kind, for example an IO ref given to an axis condition, with an
    /// exception naming both kinds.
    /// </summary>
    private static ResourceRef ParseHardwareRef(string hardwareId, ResourceKind expectedKind)
    {
        var parsedRef = ResourceRef.Parse(hardwareId.Trim());
        if (parsedRef.Kind != expectedKind)
            throw new InvalidOperationException($"HardwareId type mismatch: expected {expectedKind}, actual {parsedRef.Kind}");
        return parsedRef;
    }

    /// <summary>
    /// Looks up the variable by key and branches on ValueType; Number, and any value type not named
    /// here, take the numeric path.
    /// </summary>
    private ConditionEvaluation EvaluateVariableCondition(VariableConditionCfg? condition)
    {
        try
        {
            var variable = _variables.Get(condition!.Key);
            // A missing variable fails the condition instead of counting as satisfied.
            if (variable == null)
                return ConditionEvaluation.NotSatisfied("Variable " + condition.Key + ": not found");

            var snapshot = variable.Value;
            return condition.ValueType switch
            {
                SafetyVariableValueType.Boolean => EvaluateBooleanVariable(condition, snapshot.Value),
                SafetyVariableValueType.String => EvaluateStringVariable(condition, snapshot.Value),
                _ => EvaluateNumericVariable(condition, snapshot.Value)
            };
        }
        catch (Exception ex)
        {
            return ConditionEvaluation.NotSatisfied($"Variable {condition.Key}: read failed: {ex.Message}");
        }
    }

    private static ConditionEvaluation EvaluateNumericVariable(VariableConditionCfg condition, object? value)
    {
        if (!ValueParser.TryToDouble(value, out var actual))
            return ConditionEvaluation.NotSatisfied($"Variable {condition.Key}: value is not numeric ({value})");

        // Parse does not fail here for loaded groups, because validation already ran
        // double.TryParse on this text with the same style and culture.
        var expected = double.Parse(condition.ExpectedValue, NumberStyles.Float, CultureInfo.InvariantCulture);
        var op = ComparisonOperatorExtensions.Parse(condition.Operator);
        var satisfied = op.Evaluate(actual, expected, condition.Precision);
        var detail = $"Variable {condition.Key} actual={FormatDouble(actual)}, expected {condition.Operator} {FormatDouble(expected)}";
        return satisfied
            ? ConditionEvaluation.Satisfied(detail)
            : ConditionEvaluation.NotSatisfied(detail);
    }

    private static ConditionEvaluation EvaluateBooleanVariable(VariableConditionCfg condition, object? value)
    {
        if (!TryParseBool(value, out var actual))
            return ConditionEvaluation.NotSatisfied($"Variable {condition.Key}: value is not boolean ({value})");

        // Validation confirmed that ExpectedValue parses as a boolean, so the discarded return is
        // true for loaded groups.
        _ = TryParseBool(condition.ExpectedValue, out var expected);
        var satisfied = EvaluateBoolean(condition.Operator, actual, expected);
        var detail = $"Variable {condition.Key} actual={actual}, expected {condition.Operator} {expected}";
        return satisfied
            ? ConditionEvaluation.Satisfied(detail)
            : ConditionEvaluation.NotSatisfied(detail);
    }

    /// <summary>
    /// Converts any value to invariant text and compares it case-sensitively; a null value becomes
    /// an empty string, so an ExpectedValue of "" matches it.
    /// </summary>
    private static ConditionEvaluation EvaluateStringVariable(VariableConditionCfg condition, object? value)
    {
        var actual = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        // Any operator other than != or <> means equality; validation limits the choice to the
        // four equality operators.
        var satisfied = condition.Operator is "!=" or "<>"
            ? !string.Equals(actual, condition.ExpectedValue, StringComparison.Ordinal)
            : string.Equals(actual, condition.ExpectedValue, StringComparison.Ordinal);
        var detail = $"Variable {condition.Key} actual={actual}, expected {condition.Operator} {condition.ExpectedValue}";
        return satisfied
            ? ConditionEvaluation.Satisfied(detail)
            : ConditionEvaluation.NotSatisfied(detail);
    }

    /// <summary>
    /// Accepts real bools, or the trimmed, case-insensitive words 1/true/yes/on and 0/false/no/off.
    /// For example, " Yes " gives true, while "2" or null returns false with result left false.
    /// </summary>
    private static bool TryParseBool(object? value, out bool result)
    {
        result = false;
        if (value is bool b)
        {
            result = b;
            return true;
        }

        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (string.Equals(text, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "on", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }

        if (string.Equals(text, "0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "no", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "off", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Explicit ConditionGroupIds win: blanks are dropped and ids are trimmed and de-duplicated
    /// ignoring case, so [" A ", "a", ""] becomes ["A"]. Only when none remain does a
    /// ConditionGroup check fall back to SectionName as a single id.
    /// </summary>
    private static IReadOnlyList<string> ResolveRequestedGroupIds(SafetyContext context)
    {
        var ids = context.ConditionGroupIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (ids.Count > 0)
            return ids;

        if (context.CheckType == SafetyCheckType.ConditionGroup &&
            !string.IsNullOrWhiteSpace(context.SectionName))
        {
            return new[] { context.SectionName.Trim() };
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Any passes when at least one condition holds, and every other mode needs all of them;
    /// results [false, true] pass under Any and fail under All.
    /// </summary>
    private static bool IsSatisfied(SafetyConditionMatchMode matchMode, IReadOnlyList<ConditionEvaluation> evaluations)
    {
        return matchMode == SafetyConditionMatchMode.Any
            ? evaluations.Any(evaluation => evaluation.IsSatisfied)
            : evaluations.All(evaluation => evaluation.IsSatisfied);
    }

    /// <summary>
    /// Uses the group's Message as the prefix, or a default naming the group when Message is blank,
    /// then appends the non-blank failure reasons in parentheses joined by "; ".
    /// </summary>
    private static string BuildViolationMessage(ConditionGroupItem group, IReadOnlyList<ConditionEvaluation> failed)
    {
        var prefix = string.IsNullOrWhiteSpace(group.Message)
            ? "Condition group failed: group=" + group.GroupId
            : group.Message;
        var detail = string.Join("; ", failed.Select(evaluation => evaluation.FailureReason).Where(text => !string.IsNullOrWhiteSpace(text)));
        return string.IsNullOrWhiteSpace(detail) ? prefix : prefix + " (" + detail + ")";
    }

    /// <summary>
    /// Joins the failed conditions' detail strings with "; "; returns null when none has text, so
    /// the result then carries no current value.
    /// </summary>
    private static string? BuildCurrentValue(IReadOnlyList<ConditionEvaluation> failed)
    {
        var detail = string.Join("; ", failed.Select(evaluation => evaluation.CurrentValue).Where(text => !string.IsNullOrWhiteSpace(text)));
        return string.IsNullOrWhiteSpace(detail) ? null : detail;
    }

    private static bool IsBooleanOperator(string operatorText)
        => operatorText is "=" or "==" or "!=" or "<>";

    /// <summary>
    /// Any operator other than != or &lt;&gt; is treated as equality.
    /// </summary>
    private static bool EvaluateBoolean(string operatorText, bool currentValue, bool expectedValue)
        => operatorText is "!=" or "<>"
            ? currentValue != expectedValue
            : currentValue == expectedValue;

    private static bool IsRangeOperator(string operatorText)
        => IsInRangeOperator(operatorText) || IsOutsideRangeOperator(operatorText);

    private static bool IsInRangeOperator(string operatorText)
        => string.Equals(operatorText, "InRange", StringComparison.OrdinalIgnoreCase);

    private static bool IsOutsideRangeOperator(string operatorText)
        => string.Equals(operatorText, "OutsideRange", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fixed four decimals in invariant culture, so 12.5 prints as "12.5000" whatever the machine's
    /// locale.
    /// </summary>
    private static string FormatDouble(double value)
        => value.ToString("F4", CultureInfo.InvariantCulture);

    /// <summary>
    /// 按判定严重度取较强者（值越大越严）；严重度相同时保留当前结果。
    /// </summary>
    private static SafetyCheckResult? PickStronger(SafetyCheckResult? current, SafetyCheckResult candidate)
    {
        // Ties keep the earlier result, so two Stop results leave the first one's message. A Warn
        // (1) followed by a Block (3) switches to the Block.
        if (current != null &&
            GetDecisionSeverity(candidate.Decision) <= GetDecisionSeverity(current.Decision))
        {
            return current;
        }

        return candidate;
    }

    /// <summary>
    /// Pause ranks highest, and any unlisted decision maps to 0, the same as Allow.
    /// </summary>
    private static int GetDecisionSeverity(SafetyDecision decision)
    {
        return decision switch
        {
            SafetyDecision.Allow => 0,
            SafetyDecision.Warn => 1,
            SafetyDecision.Limit => 2,
            SafetyDecision.Block => 3,
            SafetyDecision.Stop => 4,
            SafetyDecision.Pause => 5,
            _ => 0
        };
    }

    /// <summary>
    /// Result of one condition check. The detail text doubles as the failure reason only when the
    /// check failed, so satisfied conditions never appear in violation messages.
    /// </summary>
    private sealed class ConditionEvaluation
    {
        private ConditionEvaluation(bool isSatisfied, string? currentValue)
        {
            IsSatisfied = isSatisfied;
            CurrentValue = currentValue;
            FailureReason = isSatisfied ? null : currentValue;
        }

        public bool IsSatisfied { get; }

        public string? CurrentValue { get; }

        public string? FailureReason { get; }

        public static ConditionEvaluation Satisfied(string? currentValue)
            => new(true, currentValue);

        public static ConditionEvaluation NotSatisfied(string? currentValue)
            => new(false, currentValue);
    }
}

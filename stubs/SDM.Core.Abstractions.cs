// Stand-in for the host SDK's core services (SDM.Core.Abstractions), which no registry serves here.
using SDM.Core.Models;

namespace SDM.Core.Abstractions;

/// <summary>
/// The host's log.
/// </summary>
public interface ILogService
{
    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message);
}

/// <summary>
/// A safety rule that the host starts and asks before each command.
/// </summary>
public interface ISafetyRule : IDisposable
{
    string RuleId { get; }

    string DisplayName { get; }

    string Category { get; }

    SafetyCheckType? CheckType { get; }

    Task StartAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);

    Task<SafetyCheckResult> EvaluateAsync(SafetyContext context, CancellationToken ct);

    IReadOnlyList<SafetyContext> GetMonitoringContexts();
}

/// <summary>
/// The configured monitor rules.
/// </summary>
public interface IMonitorRuleCatalog
{
    MonitorRuleCatalog Load();
}

/// <summary>
/// The configured condition groups.
/// </summary>
public interface IConditionGroupCatalog
{
    IReadOnlyList<ConditionGroupItem> ListGroups();
}

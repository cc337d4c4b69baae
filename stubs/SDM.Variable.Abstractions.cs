// Stand-in for the host SDK's variable store interface (SDM.Variable.Abstractions), which no registry serves here.
using SDM.Variable.Models;

namespace SDM.Variable.Abstractions;

/// <summary>
/// The host's variable store.
/// </summary>
public interface IVariableService
{
    /// <summary>
    /// The variable's current value, or null when there is no such variable.
    /// </summary>
    VariableSnapshot? Get(string key);
}

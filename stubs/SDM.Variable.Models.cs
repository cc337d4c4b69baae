// Stand-in for the host SDK's variable models (SDM.Variable.Models), which no registry serves here.
namespace SDM.Variable.Models;

/// <summary>
/// The key of a variable.
/// </summary>
public readonly record struct VariablePath(string Value)
{
    public static VariablePath Empty { get; } = new(string.Empty);

    public static explicit operator string(VariablePath path) => path.Value;
}

/// <summary>
/// A variable's value at one moment.
/// </summary>
public readonly record struct VariableSnapshot(object? Value);

// Stand-in for the host SDK's comparison operators (SDM.Core.Rules.Conditions), which no registry serves here.
namespace SDM.Core.Rules.Conditions;

/// <summary>
/// A comparison of a value with an expected one.
/// </summary>
public enum ComparisonOperator
{
    None,
    Equal,
    NotEqual,
    Greater,
    GreaterOrEqual,
    Less,
    LessOrEqual,
    Unknown
}

/// <summary>
/// Reads and applies comparison operators.
/// </summary>
public static class ComparisonOperatorExtensions
{
    /// <summary>
    /// Reads a symbol (=, ==, !=, &lt;&gt;, &gt;, &gt;=, &lt;, &lt;=) or a name; anything else is Unknown.
    /// </summary>
    public static ComparisonOperator Parse(string? text)
    {
        var trimmed = text?.Trim() ?? string.Empty;
        return trimmed switch
        {
            "=" or "==" => ComparisonOperator.Equal,
            "!=" or "<>" => ComparisonOperator.NotEqual,
            ">" => ComparisonOperator.Greater,
            ">=" => ComparisonOperator.GreaterOrEqual,
            "<" => ComparisonOperator.Less,
            "<=" => ComparisonOperator.LessOrEqual,
            _ => Enum.GetValues<ComparisonOperator>().FirstOrDefault(
                op => op is not (ComparisonOperator.None or ComparisonOperator.Unknown)
                    && op.ToString().Equals(trimmed, StringComparison.OrdinalIgnoreCase),
                ComparisonOperator.Unknown)
        };
    }

    /// <summary>
    /// Compares <paramref name="actual"/> with <paramref name="expected"/>; values within <paramref name="precision"/> are equal.
    /// </summary>
    public static bool Evaluate(this ComparisonOperator op, double actual, double expected, double precision)
        => op switch
        {
            ComparisonOperator.Equal => Math.Abs(actual - expected) <= precision,
            ComparisonOperator.NotEqual => Math.Abs(actual - expected) > precision,
            ComparisonOperator.Greater => actual - expected > precision,
            ComparisonOperator.GreaterOrEqual => actual - expected >= -precision,
            ComparisonOperator.Less => expected - actual > precision,
            ComparisonOperator.LessOrEqual => expected - actual >= -precision,
            _ => false
        };
}

// Stand-in for the host SDK's value parsing (SDM.Core.Rules.Parsing), which no registry serves here.
using System.Globalization;

namespace SDM.Core.Rules.Parsing;

/// <summary>
/// Reads bools and numbers from values and their invariant text.
/// </summary>
public static class ValueParser
{
    public static bool ParseBool(object? value, bool fallback)
    {
        switch (value)
        {
            case bool b:
                return b;
            case string text:
                return text.Trim().ToLowerInvariant() switch
                {
                    "true" or "1" or "on" or "yes" => true,
                    "false" or "0" or "off" or "no" => false,
                    _ => fallback
                };
            default:
                return TryToDouble(value, out var number) ? number != 0 : fallback;
        }
    }

    public static bool TryToDouble(object? value, out double result)
    {
        switch (value)
        {
            case bool b:
                result = b ? 1 : 0;
                return true;
            case string text:
                return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            default:
                result = 0;
                return false;
        }
    }
}

// Stand-in for the host SDK's resource references (SDM.Core.Resources), which no registry serves here.
using System.Diagnostics.CodeAnalysis;

namespace SDM.Core.Resources;

/// <summary>
/// The kind of a hardware resource.
/// </summary>
public enum ResourceKind
{
    Axis,
    Di,
    Do,
    Ai,
    Ao
}

/// <summary>
/// A hardware resource written <c>Kind:key</c>, such as <c>Axis:motion/x</c> or <c>DO:clamp</c>.
/// </summary>
public sealed record ResourceRef(ResourceKind Kind, string Key)
{
    public static ResourceRef Parse(string text)
        => TryParse(text, out var parsed) ? parsed : throw new FormatException("Invalid resource reference: " + text);

    public static bool TryParse(string? text, [NotNullWhen(true)] out ResourceRef? parsed)
    {
        parsed = null;
        var parts = (text ?? string.Empty).Split(':', 2, StringSplitOptions.TrimEntries);
        var kindName = Enum.GetNames<ResourceKind>().FirstOrDefault(name => name.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
        if (parts.Length != 2 || parts[1].Length == 0 || kindName == null)
            return false;

        parsed = new ResourceRef(Enum.Parse<ResourceKind>(kindName), parts[1]);
        return true;
    }

    public override string ToString() => $"{Kind}:{Key}";
}

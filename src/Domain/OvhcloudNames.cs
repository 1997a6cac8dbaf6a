using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// Tells whether a string is an instance name OVHcloud will accept.
/// </summary>
/// <remarks>
/// One place for the rule keeps every reader of a name from drifting.
/// </remarks>
public static class OvhcloudNames
{
    /// <summary>
    /// The inclusive upper bound on an instance name's length.
    /// </summary>
    public const int MaxLength = 63;

    /// <summary>
    /// The hyphen character, the one separator a name may have, never at
    /// either end.
    /// </summary>
    private const char Hyphen = '-';

    /// <summary>
    /// Whether the name is non-empty, no longer than the bound, neither
    /// starts nor ends with a hyphen, and holds only lowercase ASCII
    /// letters, digits and hyphens.
    /// </summary>
    public static bool IsValid(string? name)
    {
        // Length counts UTF-16 code units. Only ASCII passes the check below, so that is also the
        // character count.
        if (string.IsNullOrEmpty(name) || name.Length > MaxLength)
        {
            return false;
        }

        // A lone "-" fails here, being both first and last.
        if (name[0] == Hyphen || name[name.Length - 1] == Hyphen)
        {
            return false;
        }

        // Uppercase letters, underscores, dots and spaces all fail, while "web-01" passes.
        return name.All(character =>
            char.IsAsciiLetterLower(character)
            || char.IsAsciiDigit(character)
            || character == Hyphen);
    }
}

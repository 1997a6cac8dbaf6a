namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// Reads an OVHcloud region's code, which is how the plugin asks for an instance's location and
/// how an instance answers.
/// </summary>
public static class OvhcloudRegions
{
    /// <summary>The shortest code.</summary>
    public const int MinLength = 2;

    /// <summary>The longest code.</summary>
    public const int MaxLength = 32;

    private const char Hyphen = '-';

    /// <summary>
    /// Tests whether a region is one OVHcloud lists - an uppercase letter, then uppercase letters,
    /// digits or hyphens.
    /// </summary>
    /// <param name="region">The region to test.</param>
    /// <returns>True when the region is plausible.</returns>
    public static bool IsValid(string region)
    {
        // The length test runs before region[0] is read, so an empty string is rejected without an
        // index error.
        if (region == null
            || region.Length is < MinLength or > MaxLength
            || !char.IsAsciiLetterUpper(region[0]))
        {
            return false;
        }

        // The first character is checked again here, which is harmless. "AB-1" passes, while
        // "ab-1" and "1AB" fail.
        return region.All(character => char.IsAsciiLetterUpper(character)
            || char.IsAsciiDigit(character)
            || character == Hyphen);
    }
}

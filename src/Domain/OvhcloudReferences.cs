using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// Reads the instance refs the plugin stores, which must carry an instance's UUID and nothing
/// else.
/// </summary>
public static class OvhcloudReferences
{
    private const string UuidFormat = "D";

    /// <summary>
    /// Reads an instance ref.
    /// </summary>
    /// <param name="reference">The stored ref; absent or not a UUID is not ours.</param>
    /// <param name="id">The UUID, in canonical form, when the ref is readable.</param>
    /// <returns>True when the ref names an instance.</returns>
    public static bool TryParse(string? reference, [NotNullWhen(true)] out string? id)
    {
        // An exact parse in the "D" form accepts only the 36-character hyphenated UUID, so braced,
        // parenthesised or unhyphenated forms are treated as not ours.
        if (reference != null && Guid.TryParseExact(reference, UuidFormat, out var uuid))
        {
            // The "D" output is lowercase, so an uppercase stored ref yields the same id as its
            // lowercase twin.
            id = uuid.ToString(UuidFormat);
            return true;
        }

        id = null;
        return false;
    }
}

using System;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// The instance state-mark key scheme: one key per instance and kind,
/// stored through the panel's state-write service for its read back
/// through the state query.
/// </summary>
/// <remarks>
/// "instance:" prefix, then the instance's id, a colon, then the kind's
/// word.
/// </remarks>
public static class OvhcloudMarkKeys
{
    /// <summary>
    /// The shared prefix of every instance mark key, that the panel's
    /// state service reads back as one family.
    /// </summary>
    /// <remarks>
    /// A constant of this class rather than a member of <see
    /// cref="OvhcloudMark" />, so the enum stays a list of marks: a
    /// prefix is shared text, not a mark.
    /// </remarks>
    public const string Prefix = "instance:";

    /// <summary>
    /// The value a mark is written with, since the presence is the whole
    /// signal.
    /// </summary>
    /// <remarks>
    /// A constant of this class rather than a member of <see
    /// cref="OvhcloudMark" />, so the enum stays a list of marks: a
    /// value is shared text, not a mark.
    /// </remarks>
    public const string SetValue = "1";

    /// <summary>
    /// The word a suspend stamps under its own key, written once so the
    /// stamp and the probe say the same word.
    /// </summary>
    /// <remarks>
    /// A member of this class rather than of the enum, so the enum stays
    /// a list of marks: a word is shared text, not a mark.
    /// </remarks>
    private const string SuspendedWord = "suspended";

    /// <summary>Builds the mark's full key for one instance.</summary>
    public static string For(string id, OvhcloudMark mark)
    {
        // A mark added to the enum without an arm here throws at run time, before any key is
        // built.
        var word = mark switch
        {
            OvhcloudMark.Suspended => SuspendedWord,

            _ => throw new InvalidOperationException(
                "The mark is a value this code does not handle.")
        };

        // For example, id "abc" with Suspended gives "instance:abc:suspended". The id is joined as
        // given. A colon inside it is not escaped, and a null id concatenates as empty, giving
        // "instance::suspended".
        return Prefix + id + ":" + word;
    }
}

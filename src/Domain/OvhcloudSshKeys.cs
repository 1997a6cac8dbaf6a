namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// Reads an OpenSSH public key, which is how the plugin decides one may ride inside its cloud-config
/// unbroken and unescaped.
/// </summary>
public static class OvhcloudSshKeys
{
    /// <summary>The longest a key may run before reading it is refused.</summary>
    public const int MaxLength = 16384;

    private const char Space = ' ';
    private const int MaxParts = 3;

    private static readonly string[] KeyTypes =
    [
        "ssh-ed25519",
        "ssh-rsa",
        "ecdsa-sha2-nistp256",
        "ecdsa-sha2-nistp384",
        "ecdsa-sha2-nistp521",
        "sk-ssh-ed25519@openssh.com",
        "sk-ecdsa-sha2-nistp256@openssh.com",
    ];

    /// <summary>
    /// Tests whether a value is one OpenSSH key on one line: a key type, its Base64 blob, and an
    /// optional comment.
    /// </summary>
    /// <param name="key">The value as the reader collected it.</param>
    /// <returns>True when the key may be sent.</returns>
    public static bool IsValid(string key)
    {
        // Control characters such as newlines and quote marks are refused because either would end
        // the single-quoted YAML line the key is placed in.
        if (string.IsNullOrWhiteSpace(key)
            || key.Length > MaxLength
            || key.Any(IsUnsafe))
        {
            return false;
        }

        // At most three parts are split off, so a comment keeps its inner spaces. A doubled space
        // after the type leaves the blob empty and is refused below.
        var parts = key.Split(Space, MaxParts);
        if (parts.Length < 2
            || !KeyTypes.Contains(parts[0], StringComparer.Ordinal)
            || parts[1].Length == 0)
        {
            return false;
        }

        // Decoded Base64 is always shorter than its text, for example 44 characters give at most
        // 33 bytes. The buffer therefore never fails for size, only for malformed input.
        var buffer = new byte[parts[1].Length];
        return Convert.TryFromBase64String(parts[1], buffer, out _);
    }

    private static bool IsUnsafe(char character)
        => char.IsControl(character) || character is '"' or '\'';
}

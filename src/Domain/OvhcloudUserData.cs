namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// Assembles the cloud-config handed to a new instance, which carries in it the one key the plugin writes.
/// </summary>
public static class OvhcloudUserData
{
    private const string Header = "#cloud-config";

    /// <summary>
    /// Assembles the cloud-config that installs one key in root's account.
    /// </summary>
    /// <param name="sshPublicKey">The OpenSSH public key to install.</param>
    /// <returns>The cloud-config, ready to be encoded into the request.</returns>
    /// <exception cref="ArgumentException">Raised when the key is not one OpenSSH key on one line.</exception>
    public static string ForKey(string sshPublicKey)
    {
        // An unsafe key breaks the block's YAML into a new, shorter one that sets up no account at all.
        if (!OvhcloudSshKeys.IsValid(sshPublicKey))
        {
            // The key is validated before interpolation because nothing below escapes it.
            throw new ArgumentException(
                "The SSH public key is not one OpenSSH key on one line.",
                nameof(sshPublicKey));
        }

        // The header must be the first line for cloud-init to read this as cloud-config. The blank
        // line before the closing quotes leaves a trailing newline.
        return
            $$"""
            {{Header}}
            ssh_authorized_keys:
              - '{{sshPublicKey}}'

            """;
    }
}

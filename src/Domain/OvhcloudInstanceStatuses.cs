using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// The instance statuses the OVHcloud API has used: the words this code
/// reads, before they become the account-facing states the port layer
/// sees.
/// </summary>
public static class OvhcloudInstanceStatuses
{
    /// <summary>The API's word for the instance running.</summary>
    public const string Active = "ACTIVE";
    /// <summary>
    /// SHUTOFF and STOPPED are two words for one state, and both read as stopped.
    /// </summary>
    public const string Shutoff = "SHUTOFF";
    public const string Stopped = "STOPPED";
    public const string Build = "BUILD";
    public const string Rebuild = "REBUILD";
    public const string Deleting = "DELETING";
    public const string Deleted = "DELETED";
    public const string Resize = "RESIZE";
    public const string Error = "ERROR";

    /// <summary>
    /// Maps the API's word for an instance's status to the
    /// account-facing state; any word not known here reads as blocked.
    /// </summary>
    public static OvhcloudInstanceStatus Parse(string word)
    {
        // Matching is exact and case-sensitive, so "active" or a null word reads as blocked.
        // DELETING counts as changing, and only DELETED and SOFT_DELETED read as deleted.
        return word switch
        {
            Active => OvhcloudInstanceStatus.Running,

            Shutoff or Stopped => OvhcloudInstanceStatus.Stopped,

            "REBOOT" or "HARD_REBOOT"
                or Resize or "RESIZED" or "VERIFY_RESIZE" or "REVERT_RESIZE"
                or Rebuild or Build or "BUILDING"
                or "PASSWORD" or "RESCUING" or "UNRESCUING"
                or "SHELVING" or "UNSHELVING" or "RESUMING"
                or Deleting or "MIGRATING" or "SNAPSHOTTING"
                => OvhcloudInstanceStatus.Changing,

            Deleted or "SOFT_DELETED" => OvhcloudInstanceStatus.Deleted,

            _ => OvhcloudInstanceStatus.Blocked
        };
    }
}

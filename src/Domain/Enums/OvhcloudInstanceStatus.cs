namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

/// <summary>The account-facing state an instance's status word maps to.</summary>
public enum OvhcloudInstanceStatus
{
    /// <summary>The instance runs.</summary>
    Running,

    /// <summary>The instance is shut off.</summary>
    Stopped,

    /// <summary>The instance is moving between states.</summary>
    Changing,

    /// <summary>The instance is in a state the plugin does not act on.</summary>
    Blocked,

    /// <summary>The instance is deleted.</summary>
    Deleted,

    /// <summary>The instance is rebooting.</summary>
    Rebooting,

    /// <summary>The instance is being reinstalled.</summary>
    Reinstalling,
}

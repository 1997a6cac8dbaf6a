namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

/// <summary>How a call to OVHcloud failed when the failure is raised rather than answered.</summary>
public enum OvhcloudApiFailureKind
{
    /// <summary>An answer the plugin cannot read or act on.</summary>
    Unexpected,

    /// <summary>The platform asked the plugin to slow down.</summary>
    RateLimited,

    /// <summary>The platform failed on its own side.</summary>
    ServerError,

    /// <summary>The instance is changing or in a state the plugin does not act on.</summary>
    Unsettled,

    /// <summary>The platform did not answer within the deadline.</summary>
    TimedOut,

    /// <summary>The platform could not be reached.</summary>
    Unreachable,
}

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

/// <summary>The failures OVHcloud names that the panel can carry back as an answer.</summary>
public enum OvhcloudFailure
{
    /// <summary>The resource is not there.</summary>
    NotFound,

    /// <summary>The credentials may not reach the resource.</summary>
    AccessDenied,
}

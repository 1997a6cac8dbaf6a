namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

/// <summary>The marks the plugin keeps on an instance in the panel's store.</summary>
public enum OvhcloudMark
{
    /// <summary>The panel suspended the service.</summary>
    Suspended,
}

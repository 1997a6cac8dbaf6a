using System;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

/// <summary>The OVHcloud v1.0 service paths the plugin calls.</summary>
public static class OvhcloudPaths
{
    /// <summary>The server time path.</summary>
    public const string Time = "auth/time";

    /// <summary>The start instance action segment.</summary>
    public const string StartAction = "start";

    /// <summary>The stop instance action segment.</summary>
    public const string StopAction = "stop";

    /// <summary>The reboot instance action segment.</summary>
    public const string RebootAction = "reboot";

    /// <summary>The reinstall instance action segment.</summary>
    public const string ReinstallAction = "reinstall";

    /// <summary>The resize instance action segment.</summary>
    public const string ResizeAction = "resize";

    /// <summary>The VNC console action segment.</summary>
    public const string VncAction = "vnc";

    /// <summary>Returns the project's instances path.</summary>
    /// <param name="projectId">The project the instances belong to.</param>
    /// <returns>The instances path.</returns>
    public static string Instances(string projectId) => $"cloud/project/{projectId}/instance";

    /// <summary>Returns one instance's path, escaped.</summary>
    /// <param name="projectId">The project the instance belongs to.</param>
    /// <param name="instanceId">The instance identifier.</param>
    /// <returns>The instance path.</returns>
    public static string Instance(string projectId, string instanceId) =>
        $"{Instances(projectId)}/{Uri.EscapeDataString(instanceId)}";

    /// <summary>Returns one lifecycle action path on an instance, escaped.</summary>
    /// <param name="projectId">The project the instance belongs to.</param>
    /// <param name="instanceId">The instance identifier.</param>
    /// <param name="action">The action segment (e.g. <see cref="StartAction"/>).</param>
    /// <returns>The action path.</returns>
    public static string InstanceAction(string projectId, string instanceId, string action) =>
        $"{Instance(projectId, instanceId)}/{action}";

    /// <summary>Returns the project's flavors path.</summary>
    /// <param name="projectId">The project the flavors belong to.</param>
    /// <returns>The flavors path.</returns>
    public static string Flavors(string projectId) => $"cloud/project/{projectId}/flavor";

    /// <summary>Returns one flavor's path, escaped.</summary>
    /// <param name="projectId">The project the flavor belongs to.</param>
    /// <param name="flavorId">The flavor identifier.</param>
    /// <returns>The flavor path.</returns>
    public static string Flavor(string projectId, string flavorId) =>
        $"{Flavors(projectId)}/{Uri.EscapeDataString(flavorId)}";

    /// <summary>Returns the project's images path.</summary>
    /// <param name="projectId">The project the images belong to.</param>
    /// <returns>The images path.</returns>
    public static string Images(string projectId) => $"cloud/project/{projectId}/image";

    /// <summary>Returns one image's path, escaped.</summary>
    /// <param name="projectId">The project the image belongs to.</param>
    /// <param name="imageId">The image identifier.</param>
    /// <returns>The image path.</returns>
    public static string Image(string projectId, string imageId) =>
        $"{Images(projectId)}/{Uri.EscapeDataString(imageId)}";
}

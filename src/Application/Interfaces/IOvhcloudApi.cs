using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;

/// <summary>The OVHcloud calls the operations make on one project.</summary>
internal interface IOvhcloudApi
{
    /// <summary>Reads one instance.</summary>
    Task<OvhcloudResult<OvhcloudInstance>> GetInstanceAsync(string id, CancellationToken ct);

    /// <summary>Lists the project's instances, in one region or in all.</summary>
    Task<OvhcloudResult<IReadOnlyList<OvhcloudInstance>>> ListInstancesAsync(string? region, CancellationToken ct);

    /// <summary>Lists the project's flavors, in one region or in all.</summary>
    Task<OvhcloudResult<IReadOnlyList<OvhcloudFlavor>>> ListFlavorsAsync(string? region, CancellationToken ct);

    /// <summary>Reads one flavor.</summary>
    Task<OvhcloudResult<OvhcloudFlavor>> GetFlavorAsync(string flavorId, CancellationToken ct);

    /// <summary>Lists the Linux images of a region.</summary>
    Task<OvhcloudResult<IReadOnlyList<OvhcloudImage>>> ListImagesAsync(string region, CancellationToken ct);

    /// <summary>Reads one image.</summary>
    Task<OvhcloudResult<OvhcloudImage>> GetImageAsync(string imageId, CancellationToken ct);

    /// <summary>Creates an instance and answers it once it is usable.</summary>
    Task<OvhcloudResult<OvhcloudInstance>> CreateInstanceAsync(OvhcloudNewInstance instance, CancellationToken ct);

    /// <summary>Starts an instance and waits until it runs.</summary>
    Task<OvhcloudResult> StartAsync(string id, CancellationToken ct);

    /// <summary>Stops an instance and waits until it is stopped.</summary>
    Task<OvhcloudResult> StopAsync(string id, CancellationToken ct);

    /// <summary>Asks for a soft reboot.</summary>
    Task<OvhcloudResult> RebootAsync(string id, CancellationToken ct);

    /// <summary>Deletes an instance and waits until it is gone.</summary>
    Task<OvhcloudResult> DeleteInstanceAsync(string id, CancellationToken ct);

    /// <summary>Reinstalls an instance from an image and waits until it runs again.</summary>
    Task<OvhcloudResult> ReinstallAsync(string id, string imageId, CancellationToken ct);

    /// <summary>Moves an instance to another flavor and waits until it settles on it.</summary>
    Task<OvhcloudResult> ResizeAsync(string id, string flavorId, CancellationToken ct);

    /// <summary>Opens the instance's browser console.</summary>
    Task<OvhcloudResult<Uri>> OpenConsoleAsync(string id, CancellationToken ct);
}

using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// One image an OVHcloud project offers to start an instance from in a
/// region, as the API reports it.
/// </summary>
/// <param name="Id">The provider's identifier of the image.</param>
/// <param name="Name">The image's customer-facing name.</param>
/// <param name="Region">The region the image is offered in.</param>
/// <param name="Status">The image's availability status, as the API has it.</param>
public sealed record OvhcloudImage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("status")] string Status)
{
    /// <summary>
    /// The status the API gives an image that can be started from.
    /// Anything else is not a choice a start can be made from.
    /// </summary>
    public const string ActiveStatus = "active";

    /// <summary>
    /// Whether the image is usable right now.
    /// </summary>
    [JsonIgnore]
    public bool IsActive
        => Status == ActiveStatus;
}

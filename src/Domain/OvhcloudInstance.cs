using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// One VPS instance in an OVHcloud project, as the API reports it: its
/// own state, its flavor and region, and its addresses.
/// </summary>
/// <param name="Id">The provider's identifier of the instance.</param>
/// <param name="Name">The instance's customer-facing name.</param>
/// <param name="Region">The region the instance runs in.</param>
/// <param name="FlavorId">The identifier of the instance's flavor.</param>
/// <param name="Status">The account-facing state the API's word for it maps to.</param>
/// <param name="Ipv4Address">
/// The instance's public IPv4 address, or null before one is assigned.
/// </param>
/// <param name="Ipv6Address">
/// The instance's public IPv6 address, or null before one is assigned.
/// </param>
/// <param name="OutgoingTrafficBytes">
/// The outgoing traffic the API reported, or null when it gave none.
/// </param>
public sealed record OvhcloudInstance(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("flavorId")] string FlavorId,
    [property: JsonPropertyName("status")] OvhcloudInstanceStatus Status,
    [property: JsonPropertyName("ipv4Address")] string? Ipv4Address,
    [property: JsonPropertyName("ipv6Address")] string? Ipv6Address,
    [property: JsonPropertyName("outgoingTrafficBytes")] long? OutgoingTrafficBytes)
{
    /// <summary>
    /// Whether the instance has reached one of the two settled states:
    /// running or stopped.
    /// </summary>
    [JsonIgnore]
    public bool IsSettled
        => Status == OvhcloudInstanceStatus.Running
            || Status == OvhcloudInstanceStatus.Stopped;
}

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

/// <summary>Represents a cloud instance resource as returned by the OVHcloud API.</summary>
/// <param name="Id">The unique identifier of the instance.</param>
/// <param name="Name">The human-readable name of the instance.</param>
/// <param name="Status">The power state of the instance.</param>
/// <param name="Region">The cloud region where the instance is hosted.</param>
/// <param name="FlavorId">The identifier of the machine flavor used by this instance.</param>
/// <param name="IpAddresses">The list of IP addresses assigned to this instance.</param>
/// <param name="CurrentMonthOutgoingTraffic">The outgoing traffic used this calendar month.</param>
internal sealed record OvhcloudInstanceWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("flavorId")] string FlavorId,
    [property: JsonPropertyName("ipAddresses")] List<OvhcloudIpAddressWire> IpAddresses,
    [property: JsonPropertyName("currentMonthOutgoingTraffic")] long? CurrentMonthOutgoingTraffic);

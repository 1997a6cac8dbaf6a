using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

/// <summary>Represents an IP address entry as returned inside a CloudInstance resource.</summary>
/// <param name="Ip">The IP address string.</param>
/// <param name="Type">The address type (for example "public" or "private").</param>
/// <param name="Version">The address family — 4 for IPv4, 6 for IPv6.</param>
internal sealed record OvhcloudIpAddressWire(
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("version")] long? Version);

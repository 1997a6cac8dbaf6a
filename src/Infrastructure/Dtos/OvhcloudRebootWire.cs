using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

/// <summary>Represents the request body for an instance reboot action.</summary>
/// <param name="Type">The reboot type — either SOFT or HARD.</param>
internal sealed record OvhcloudRebootWire([property: JsonPropertyName("type")] string Type);

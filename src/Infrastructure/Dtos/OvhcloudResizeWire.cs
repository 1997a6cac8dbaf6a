using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

/// <summary>Represents the request body for an instance resize action.</summary>
/// <param name="FlavorId">The identifier of the target flavor to resize the instance to.</param>
internal sealed record OvhcloudResizeWire([property: JsonPropertyName("flavorId")] string FlavorId);

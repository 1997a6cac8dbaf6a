using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

/// <summary>Represents the request body for an instance reinstall action.</summary>
/// <param name="ImageId">The identifier of the image to reinstall the instance from.</param>
internal sealed record OvhcloudReinstallWire([property: JsonPropertyName("imageId")] string ImageId);

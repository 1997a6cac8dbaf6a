using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

/// <summary>One hardware flavor an instance can run on.</summary>
/// <param name="Id">The identifier the instance is created or resized with.</param>
/// <param name="Name">The display name, <c>d2-8</c> and so on.</param>
/// <param name="Region">The region the flavor is offered in.</param>
/// <param name="OsType">The guest operating system family, <c>linux</c> or <c>windows</c>.</param>
/// <param name="Vcpus">The count of virtual CPUs.</param>
/// <param name="Ram">The memory in MB.</param>
/// <param name="Disk">The local disk in GB.</param>
/// <param name="Available">Whether the flavor is offered.</param>
/// <param name="Quota">How many instances of this flavor the account may run in the region.</param>
internal sealed record OvhcloudFlavorWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("osType")] string? OsType,
    [property: JsonPropertyName("vcpus")] int? Vcpus,
    [property: JsonPropertyName("ram")] long? Ram,
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("available")] bool? Available,
    [property: JsonPropertyName("quota")] long? Quota);

/// <summary>One image an instance boots from.</summary>
/// <param name="Id">The identifier the instance is created with.</param>
/// <param name="Name">The display name, an operating system label.</param>
/// <param name="Region">The region the image is available in.</param>
/// <param name="Status">The image state, <c>active</c> once it may be used.</param>
internal sealed record OvhcloudImageWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("status")] string? Status);

/// <summary>The body of an instance-create request (<c>POST /cloud/project/{p}/instance</c>).</summary>
/// <param name="Name">The instance's name.</param>
/// <param name="Region">The region it is created in.</param>
/// <param name="FlavorId">The flavor it is created with.</param>
/// <param name="ImageId">The image it boots from.</param>
/// <param name="UserData">The cloud-init the first boot runs.</param>
internal sealed record OvhcloudCreateInstanceWire(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("flavorId")] string FlavorId,
    [property: JsonPropertyName("imageId")] string ImageId,
    [property: JsonPropertyName("userData")] string? UserData);

/// <summary>The body an OVHcloud API error answers with.</summary>
/// <param name="Class">The API's error class, such as <c>Core::RequestError</c>.</param>
/// <param name="ErrorCode">The API's error code, such as <c>OVH_API_CALL_ERROR</c>.</param>
internal sealed record OvhcloudErrorWire(
    [property: JsonPropertyName("class")] string Class,
    [property: JsonPropertyName("errorCode")] string ErrorCode);

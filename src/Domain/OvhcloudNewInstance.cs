namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// The desired state of an instance the plugin asks OVHcloud to start - the values the assembled
/// request carries, not an instance that exists yet.
/// </summary>
/// <param name="Name">The instance display name.</param>
/// <param name="Region">The OVHcloud region code.</param>
/// <param name="FlavorId">The flavour UUID.</param>
/// <param name="ImageId">The image UUID.</param>
/// <param name="UserData">The cloud-config handed to the instance, already encoded in Base64.</param>
public sealed record OvhcloudNewInstance(
    string Name,
    string Region,
    string FlavorId,
    string ImageId,
    string UserData);

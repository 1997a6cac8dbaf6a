using System.Linq;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;

/// <summary>
/// The one place an OVHcloud DTO is turned into a domain type (the DTOs never cross
/// into the domain). A non conforming answer is a normalized
/// <see cref="OvhcloudApiException"/>, never a null: the mapper checks every member it
/// keeps before it builds.
/// </summary>
internal static class OvhcloudWireMapper
{
    /// <summary>Turns one Public Cloud instance into a domain instance.</summary>
    /// <param name="wire">The instance as the API answered it.</param>
    /// <param name="operation">The operation that asks, named in the failure.</param>
    /// <returns>The domain instance.</returns>
    /// <exception cref="OvhcloudApiException">The answer is missing its id, name, region or flavor.</exception>
    public static OvhcloudInstance ToInstance(OvhcloudInstanceWire wire, string operation)
    {
        // An instance without a parseable id, a name, a region or a flavor is rejected whole
        // rather than mapped with gaps. Past this check those three strings are non-empty.
        if (!OvhcloudReferences.TryParse(wire.Id, out var id)
            || string.IsNullOrEmpty(wire.Name) || string.IsNullOrEmpty(wire.Region)
            || string.IsNullOrEmpty(wire.FlavorId))
        {
            throw Unusable(operation, "an instance in the answer lacks its id, name, region or flavor");
        }

        // A missing address list counts as empty, and null entries are dropped. A missing version
        // becomes 0, which matches neither 4 nor 6, so that address is never picked.
        var addresses = (wire.IpAddresses ?? [])
            .OfType<OvhcloudIpAddressWire>()
            .Select(a => (a.Ip, a.Type, a.Version ?? 0L))
            .ToList();

        // Negative or missing traffic becomes null rather than failing the mapping.
        return new OvhcloudInstance(
            id,
            wire.Name,
            wire.Region,
            wire.FlavorId,
            OvhcloudInstanceStatuses.Parse(wire.Status),
            Ipv4Address: OvhcloudAddresses.PickPublic(addresses, OvhcloudAddresses.Version4),
            Ipv6Address: OvhcloudAddresses.PickPublic(addresses, OvhcloudAddresses.Version6),
            OutgoingTrafficBytes: wire.CurrentMonthOutgoingTraffic is >= 0
                ? wire.CurrentMonthOutgoingTraffic
                : null);
    }

    /// <summary>Turns one flavor into a domain flavor.</summary>
    /// <param name="wire">The flavor as the API answered it.</param>
    /// <param name="operation">The operation that asks, named in the failure.</param>
    /// <returns>The domain flavor.</returns>
    /// <exception cref="OvhcloudApiException">The answer is missing a member the plugin reads.</exception>
    public static OvhcloudFlavor ToFlavor(OvhcloudFlavorWire wire, string operation)
    {
        // Zero vCPUs, memory or disk pass and only negatives fail. Quota is checked for presence
        // only, so a negative quota passes.
        if (string.IsNullOrEmpty(wire.Id) || string.IsNullOrEmpty(wire.Name)
            || string.IsNullOrEmpty(wire.Region) || wire.OsType is null
            || wire.Vcpus is null or < 0 || wire.Ram is null or < 0
            || wire.Disk is null or < 0 || wire.Available is null || wire.Quota is null)
        {
            throw Unusable(operation, "a flavor in the answer lacks a member the plugin reads");
        }

        return new OvhcloudFlavor(wire.Id, wire.Name, wire.Region, wire.OsType,
            wire.Vcpus.Value, wire.Ram.Value, wire.Disk.Value, wire.Available.Value,
            wire.Quota.Value);
    }

    /// <summary>Turns one image into a domain image.</summary>
    /// <param name="wire">The image as the API answered it.</param>
    /// <param name="operation">The operation that asks, named in the failure.</param>
    /// <returns>The domain image.</returns>
    /// <exception cref="OvhcloudApiException">The answer is missing a member the plugin reads.</exception>
    public static OvhcloudImage ToImage(OvhcloudImageWire wire, string operation)
    {
        if (string.IsNullOrEmpty(wire.Id) || string.IsNullOrEmpty(wire.Name)
            || string.IsNullOrEmpty(wire.Region) || wire.Status is null)
        {
            throw Unusable(operation, "an image in the answer lacks a member the plugin reads");
        }

        // Any non-null status is kept as it is, so an image that is not active is still mapped.
        return new OvhcloudImage(wire.Id, wire.Name, wire.Region, wire.Status);
    }

    /// <summary>
    /// Reads the console address an instance returned for a VNC session, which must be
    /// an absolute HTTPS address.
    /// </summary>
    /// <param name="wire">The remote console as the API answered it.</param>
    /// <param name="operation">The operation that asks, named in the failure.</param>
    /// <returns>The console address an administrator opens.</returns>
    /// <exception cref="OvhcloudApiException">The answer is missing the address or it is not an absolute HTTPS address.</exception>
    public static System.Uri ToConsoleAddress(OvhcloudVncWire wire, string operation)
    {
        // A missing or relative address fails TryCreate, and an absolute http address fails the
        // scheme test.
        if (!System.Uri.TryCreate(wire.Url, System.UriKind.Absolute, out var uri)
            || uri.Scheme != System.Uri.UriSchemeHttps)
        {
            throw Unusable(operation, "the console address is not an absolute HTTPS address");
        }

        return uri;
    }

    /// <summary>
    /// Every mapping failure has the Unexpected kind, and only the problem text tells them apart.
    /// </summary>
    private static OvhcloudApiException Unusable(string operation, string problem) =>
        new(OvhcloudApiFailureKind.Unexpected, operation, problem);
}

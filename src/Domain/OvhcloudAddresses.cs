using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>How an instance's IP addresses are classified and picked by family.</summary>
public static class OvhcloudAddresses
{
    /// <summary>Returns the first public address of the family among the instance's entries, or <see langword="null"/>.</summary>
    /// <param name="entries">The instance's address entries, in OVHcloud's listed order.</param>
    /// <param name="version">
    /// The IP family to match — <see cref="Version4"/> or <see cref="Version6"/>. Both the entry's
    /// family number and the parsed literal's address family must agree with it.
    /// </param>
    /// <returns>The address, or <see langword="null"/> when no public entry of that family exists.</returns>
    public static string? PickPublic(IEnumerable<(string? Ip, string? Type, long Version)> entries, long version)
    {
        // Any version other than Version4 is matched against the IPv6 family.
        AddressFamily family = version == Version4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
        foreach ((string? ip, string? type, long entryVersion) in entries)
        {
            // Type is compared case-sensitively with "public"; null or unparsable entries are
            // skipped, and the first match in listed order wins.
            if (type == PublicType
                && entryVersion == version
                && IPAddress.TryParse(ip, out IPAddress? address)
                && address.AddressFamily == family)
            {
                // Returns the parsed address's own text form, which can differ from the entry,
                // e.g. "2001:DB8::1" becomes "2001:db8::1".
                return address.ToString();
            }
        }

        return null;
    }

    /// <summary>The address type marking a routable entry.</summary>
    public const string PublicType = "public";

    /// <summary>The wire family number of an IPv4 address.</summary>
    public const long Version4 = 4;

    /// <summary>The wire family number of an IPv6 address.</summary>
    public const long Version6 = 6;
}

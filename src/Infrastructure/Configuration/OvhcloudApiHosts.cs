using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

/// <summary>The regional API hosts OVHcloud publishes; a server can only point at one of them.</summary>
public static class OvhcloudApiHosts
{
    /// <summary>The European API host.</summary>
    public const string Europe = "eu.api.ovh.com";

    /// <summary>The Canadian API host.</summary>
    public const string Canada = "ca.api.ovh.com";

    /// <summary>The United States API host.</summary>
    public const string UnitedStates = "api.us.ovhcloud.com";

    /// <summary>The port OVHcloud terminates TLS on; every regional host listens on it.</summary>
    public const int Port = 443;

    /// <summary>The path prefix OVHcloud's v1.0 API is mounted under.</summary>
    public const string Version = "1.0";

    /// <summary>Gets the known regional hosts.</summary>
    public static IReadOnlyList<string> All { get; } = [Europe, Canada, UnitedStates];

    /// <summary>Finds the regional host a server's hostname names, ignoring case.</summary>
    /// <param name="hostname">The hostname configured on the connection.</param>
    /// <returns>The matching host from <see cref="All"/>, or <see langword="null"/> when it names none.</returns>
    public static string? Find(string hostname) =>
        All.FirstOrDefault(host => string.Equals(host, hostname, StringComparison.OrdinalIgnoreCase));
}

// Stand-in for the Hostpanel panel's plugin SDK, which no registry serves: the virtual-server types the plugin uses.
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

/// <summary>A request to create a virtual server.</summary>
public sealed record VirtualServerCreateContext(
    PanelService Service,
    string Name,
    PanelPackage Plan,
    string ImageId,
    string? SshPublicKey);

/// <summary>A request to rebuild a virtual server from an image.</summary>
public sealed record VirtualServerRebuildContext(PanelService Service, string ImageId);

/// <summary>A created virtual server.</summary>
public sealed record VirtualServerInstance(
    string Id,
    string? PublicIpv4,
    string? PublicIpv6,
    string? InitialPassword)
{
    public bool SshKeyOnly { get; init; }
}

/// <summary>A root password, or the word that access stays by key.</summary>
public sealed record VirtualServerRootPassword(string? Plaintext)
{
    public bool SshKeyOnly { get; init; }
}

/// <summary>A usage reading; a null value was not measured.</summary>
public sealed record VirtualServerUsage(
    VirtualServerPowerState? State,
    double? UsagePercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    long? DiskUsedBytes,
    long? DiskTotalBytes,
    long? BandwidthUsedBytes,
    long? BandwidthTotalBytes,
    DateTimeOffset ReadAt);

/// <summary>The power state the panel shows.</summary>
public enum VirtualServerPowerState
{
    Running,
    Stopped,
    Changing,
    Suspended,
}

/// <summary>A browser console's address.</summary>
public sealed record VirtualServerConsole(string Url, DateTimeOffset? ExpiresAt);

/// <summary>An image a server can be created from.</summary>
public sealed record VirtualServerImage(string Id, string Name);

/// <summary>A plan a server can be sold on.</summary>
public sealed record VirtualServerPlan(string Name, int Vcpus, long MemoryBytes, long DiskBytes);

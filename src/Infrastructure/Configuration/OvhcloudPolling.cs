using System;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

/// <summary>The polling cadence and waits for OVHcloud's asynchronous operations.</summary>
public static class OvhcloudPolling
{
    /// <summary>The gap between status polls on a pending instance operation.</summary>
    public const int IntervalSeconds = 5;

    /// <summary>The default wait for a pending change-type operation (start, stop, reboot, resize).</summary>
    public const int ChangeSeconds = 90;

    /// <summary>The default wait for a create operation.</summary>
    public const int CreateSeconds = 300;

    /// <summary>Gets the gap between status polls on a pending instance operation.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(IntervalSeconds);

    /// <summary>Gets the default wait for a pending change-type operation.</summary>
    public static readonly TimeSpan ChangeWait = TimeSpan.FromSeconds(ChangeSeconds);

    /// <summary>Gets the default wait for a create operation.</summary>
    public static readonly TimeSpan CreateWait = TimeSpan.FromSeconds(CreateSeconds);
}

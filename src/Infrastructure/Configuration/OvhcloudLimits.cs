using System;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

/// <summary>The panel-imposed bounds on every outbound request.</summary>
/// <param name="Deadline">The overall wall-clock bound on one exchange.</param>
/// <param name="MaxBodyBytes">The hard cap on a response body.</param>
internal sealed record OvhcloudLimits(TimeSpan Deadline, int MaxBodyBytes)
{
    /// <summary>Gets the library defaults.</summary>
    public static OvhcloudLimits Default { get; } = new(TimeSpan.FromSeconds(DeadlineSeconds), BodyBytes);

    /// <summary>
    /// These are constants, so declaring them below Default is harmless; 8 * 1024 * 1024 is
    /// 8,388,608 bytes.
    /// </summary>
    private const int DeadlineSeconds = 30;
    private const int BodyBytes = 8 * 1024 * 1024;
}

using System.Net;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;

/// <summary>
/// A failure talking to OVHcloud: an HTTP error, a bad signature, or a field the API did not set
/// that the plugin cannot work without.
/// </summary>
public sealed class OvhcloudApiException : Exception
{
    /// <summary>Failure that names no operation.</summary>
    /// <param name="kind">How the call failed.</param>
    /// <param name="problem">What went wrong.</param>
    public OvhcloudApiException(OvhcloudApiFailureKind kind, string problem)
        : base($"OVHcloud: {problem}.")
        => Kind = kind;

    /// <summary>Failure for when a call OVHcloud answered came back unreadable or unsigned.</summary>
    /// <param name="kind">How the call failed.</param>
    /// <param name="operation">What the plugin was asking OVHcloud for.</param>
    /// <param name="problem">What went wrong.</param>
    public OvhcloudApiException(OvhcloudApiFailureKind kind, string operation, string problem)
        : base($"OVHcloud {operation}: {problem}.")
        => Kind = kind;

    /// <summary>Failure carrying the HTTP status OVHcloud answered with.</summary>
    /// <param name="kind">How the call failed.</param>
    /// <param name="operation">What the plugin was asking OVHcloud for.</param>
    /// <param name="httpStatus">The status OVHcloud answered with.</param>
    /// <param name="problem">What went wrong.</param>
    public OvhcloudApiException(
        OvhcloudApiFailureKind kind,
        string operation,
        HttpStatusCode httpStatus,
        string problem)
        : base($"OVHcloud {operation} failed with HTTP {(int)httpStatus}: {problem}.")
        => Kind = kind;

    /// <summary>How the call failed.</summary>
    public OvhcloudApiFailureKind Kind { get; }
}

/*
 * Carries the panel's calls through to OVHcloud: every public method turns the saved connection
 * into an OvhcloudEndpoint, wraps it in a new OvhcloudApiClient over the one shared HttpClient,
 * and passes that client to the operation object that owns the job. The four operation objects are
 * built once and share a single OvhcloudMarkStore over the panel's store, so the only state kept
 * between calls lives in that store, not in the plugin. A connection the endpoint refuses makes
 * TestConnectionAsync report NotReachable, while every other method throws OvhcloudApiException
 * before any request is sent.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Application;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Storage;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud;

/// <summary>
/// The class the panel calls: one method per job, each handed the saved server connection first.
/// Every call builds its endpoint and client from that connection and runs the job through the
/// operation that owns it.
/// </summary>
public sealed class OvhcloudPlugin
{
    /// <summary>
    /// Shared by every client built below and never disposed here; the caller keeps ownership of
    /// it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly OvhcloudReadOperations _read;
    private readonly OvhcloudLifecycleOperations _lifecycle;
    private readonly OvhcloudPowerOperations _power;
    private readonly OvhcloudMaintenanceOperations _maintenance;

    /// <summary>Creates the plugin over what the panel hands a plugin.</summary>
    public OvhcloudPlugin(HttpClient http, IPluginStore store, ILogger logger, TimeProvider time)
    {
        _http = http;
        _logger = logger;
        _time = time;
        // One mark store for all four operations, so a mark written by one of them, such as the
        // suspension the power operations set, is what ListServers later reports as Suspended.
        var marks = new OvhcloudMarkStore(store);
        // Only the read operations get the TimeProvider along with the marks; the other three get
        // the logger instead.
        _read = new OvhcloudReadOperations(time, marks);
        _lifecycle = new OvhcloudLifecycleOperations(logger, marks);
        _power = new OvhcloudPowerOperations(logger, marks);
        _maintenance = new OvhcloudMaintenanceOperations(logger, marks);
    }

    /// <summary>Tests the server connection; one the plugin cannot use is not reachable.</summary>
    public Task<PanelConnectionTestResult> TestConnectionAsync(PanelServerConnection server, CancellationToken ct) =>
        OvhcloudEndpoint.TryCreate(server) is { } endpoint
            ? _read.TestConnectionAsync(Client(endpoint), ct)
            : Task.FromResult(PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotReachable));

    /// <summary>
    /// These methods are not async, so Client(server) runs during the call itself: an unusable
    /// connection throws straight out of the method instead of from the returned task.
    /// </summary>
    public Task<PanelAccountListResult> ListServersAsync(PanelServerConnection server, string? cursor, CancellationToken ct) =>
        _read.ListServersAsync(Client(server), cursor, ct);

    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        PanelServerConnection server, string region, CancellationToken ct) =>
        _read.ListPlansAsync(Client(server), region, ct);

    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        PanelServerConnection server, string region, CancellationToken ct) =>
        _read.ListImagesAsync(Client(server), region, ct);

    /// <summary>
    /// The region is passed beside the context, not inside it; the example program takes it from
    /// the fifth word of a create line.
    /// </summary>
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        PanelServerConnection server, VirtualServerCreateContext context, string? region, CancellationToken ct) =>
        _lifecycle.CreateAsync(Client(server), context, region, ct);

    public Task<PanelActionResult> TerminateAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _lifecycle.TerminateAsync(Client(server), service, ct);

    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        PanelServerConnection server, VirtualServerRebuildContext context, CancellationToken ct) =>
        _lifecycle.RebuildAsync(Client(server), context, ct);

    public Task<PanelActionResult> StartAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.StartAsync(Client(server), service, ct);

    public Task<PanelActionResult> StopAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.StopAsync(Client(server), service, ct);

    public Task<PanelActionResult> RebootAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.RebootAsync(Client(server), service, ct);

    public Task<PanelActionResult> SuspendAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.SuspendAsync(Client(server), service, ct);

    public Task<PanelActionResult> UnsuspendAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.UnsuspendAsync(Client(server), service, ct);

    /// <summary>
    /// The new plan is the package name in the context; the tests pass a flavor name such as b2-15.
    /// </summary>
    public Task<PanelActionResult> ChangePlanAsync(
        PanelServerConnection server, PanelChangePackageContext context, CancellationToken ct) =>
        _maintenance.ChangePlanAsync(Client(server), context, ct);

    /// <summary>
    /// The tests expect a NotSupported outcome here, returned in the result rather than thrown.
    /// </summary>
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelServerConnection server, PanelChangePasswordContext context, CancellationToken ct) =>
        _maintenance.ResetRootPasswordAsync(Client(server), context, ct);

    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _read.UsageAsync(Client(server), service, ct);

    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _read.ConsoleAsync(Client(server), service, ct);

    /// <summary>The client for a connection; one the plugin cannot use sends nothing.</summary>
    private OvhcloudApiClient Client(PanelServerConnection server) =>
        Client(OvhcloudEndpoint.TryCreate(server) ?? throw new OvhcloudApiException(
            OvhcloudApiFailureKind.Unexpected, "the server connection is not a usable OVHcloud connection"));

    /// <summary>
    /// A new client for every call, each sharing _http, _time, _logger and the default limits, so
    /// nothing about one connection carries over to the next.
    /// </summary>
    private OvhcloudApiClient Client(OvhcloudEndpoint endpoint) =>
        new(_http, endpoint, _time, _logger, OvhcloudLimits.Default);
}

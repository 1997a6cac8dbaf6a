/*
 * Turns requests for OVHcloud instances, flavors, images and consoles into calls on paths under
 * one project. Each call goes through the shared sender, and its wire reply is mapped into a
 * domain object by OvhcloudWireMapper. A sender failure comes back as a Fail result without any
 * mapping. Create, start, stop, delete, reinstall and resize go one step further once the send
 * succeeds: they poll the instance through the waiter. The waiter reads state back through this
 * class's own GetInstanceAsync, so polling uses the same sender, paths and mapping as a direct
 * read.
 */
using System.Net.Http;

using Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;

/// <summary>
/// Executes OVHcloud actions: builds requests, sends them through the sender, uses the waiter.
/// </summary>
internal sealed class OvhcloudApiClient : IOvhcloudApi
{
    private readonly OvhcloudSender _sender;
    private readonly OvhcloudWaiter _waiter;
    /// <summary>
    /// Project id taken from the endpoint at construction; every path this class builds is placed
    /// under it.
    /// </summary>
    private readonly string _project;

    /// <summary>
    /// Creates the client with its sender and waiter.
    /// </summary>
    /// <param name="http">The HTTP client with the credential attached.</param>
    /// <param name="endpoint">The endpoint the sender targets; its project id names the paths.</param>
    /// <param name="time">Clock used by the sender and the waiter.</param>
    /// <param name="logger">Logger handed to the sender.</param>
    /// <param name="limits">Limits handed to the sender.</param>
    public OvhcloudApiClient(
        HttpClient http,
        OvhcloudEndpoint endpoint,
        TimeProvider time,
        ILogger logger,
        OvhcloudLimits limits)
    {
        // The sender and the waiter get the same TimeProvider, so both follow one clock.
        _sender = new(http, endpoint, logger, limits, time);
        // The waiter polls through GetInstanceAsync, which reads _project. That field is assigned
        // only after this line, so the delegate must not run inside the constructor.
        _waiter = new(GetInstanceAsync, time);
        _project = endpoint.ProjectId;
    }

    public async Task<OvhcloudResult<OvhcloudInstance>> GetInstanceAsync(string id, CancellationToken ct)
    {
        // The operation text travels with the call and is reused as the operation name for
        // mapping, list checks and waits.
        var call = OvhcloudCall.Get("get instance", OvhcloudPaths.Instance(_project, id));
        var read = await _sender.SendAsync<OvhcloudInstanceWire>(call, ct);
        // Value is dereferenced only on the branch where the sender reported no failure.
        return read.Failure is { } failure
            ? OvhcloudResult<OvhcloudInstance>.Fail(failure)
            : OvhcloudResult<OvhcloudInstance>.Accept(OvhcloudWireMapper.ToInstance(read.Value!, call.Operation));
    }

    public async Task<OvhcloudResult<IReadOnlyList<OvhcloudInstance>>> ListInstancesAsync(
        string? region,
        CancellationToken ct)
    {
        // RegionQuery sends no query for a null region. Any other region r becomes the single pair
        // region=r.
        var call = OvhcloudCall.Get("list instances", OvhcloudPaths.Instances(_project), RegionQuery(region));
        var read = await _sender.SendAsync<List<OvhcloudInstanceWire>>(call, ct);
        // A null entry in the list makes Present throw an OvhcloudApiException instead of
        // returning Fail. ToList forces the mapping here, so that exception is raised inside this
        // method.
        return read.Failure is { } failure
            ? OvhcloudResult<IReadOnlyList<OvhcloudInstance>>.Fail(failure)
            : OvhcloudResult<IReadOnlyList<OvhcloudInstance>>.Accept(read.Value!
                .Select(wire => OvhcloudWireMapper.ToInstance(Present(wire, call.Operation), call.Operation)).ToList());
    }

    public async Task<OvhcloudResult<IReadOnlyList<OvhcloudFlavor>>> ListFlavorsAsync(
        string? region,
        CancellationToken ct)
    {
        var call = OvhcloudCall.Get("list flavors", OvhcloudPaths.Flavors(_project), RegionQuery(region));
        var read = await _sender.SendAsync<List<OvhcloudFlavorWire>>(call, ct);
        return read.Failure is { } failure
            ? OvhcloudResult<IReadOnlyList<OvhcloudFlavor>>.Fail(failure)
            : OvhcloudResult<IReadOnlyList<OvhcloudFlavor>>.Accept(read.Value!
                .Select(wire => OvhcloudWireMapper.ToFlavor(Present(wire, call.Operation), call.Operation)).ToList());
    }

    public async Task<OvhcloudResult<OvhcloudFlavor>> GetFlavorAsync(string flavorId, CancellationToken ct)
    {
        var call = OvhcloudCall.Get("get flavor", OvhcloudPaths.Flavor(_project, flavorId));
        var read = await _sender.SendAsync<OvhcloudFlavorWire>(call, ct);
        return read.Failure is { } failure
            ? OvhcloudResult<OvhcloudFlavor>.Fail(failure)
            : OvhcloudResult<OvhcloudFlavor>.Accept(OvhcloudWireMapper.ToFlavor(read.Value!, call.Operation));
    }

    public async Task<OvhcloudResult<IReadOnlyList<OvhcloudImage>>> ListImagesAsync(string region, CancellationToken ct)
    {
        // Region is required here, and osType=linux is added to every image query. Images of other
        // OS types are therefore never listed.
        var query = new List<KeyValuePair<string, string>>
        {
            new("osType", "linux"),
            new("region", region),
        };
        var call = OvhcloudCall.Get("list images", OvhcloudPaths.Images(_project), query);
        var read = await _sender.SendAsync<List<OvhcloudImageWire>>(call, ct);
        return read.Failure is { } failure
            ? OvhcloudResult<IReadOnlyList<OvhcloudImage>>.Fail(failure)
            : OvhcloudResult<IReadOnlyList<OvhcloudImage>>.Accept(read.Value!
                .Select(wire => OvhcloudWireMapper.ToImage(Present(wire, call.Operation), call.Operation)).ToList());
    }

    public async Task<OvhcloudResult<OvhcloudImage>> GetImageAsync(string imageId, CancellationToken ct)
    {
        var call = OvhcloudCall.Get("get image", OvhcloudPaths.Image(_project, imageId));
        var read = await _sender.SendAsync<OvhcloudImageWire>(call, ct);
        return read.Failure is { } failure
            ? OvhcloudResult<OvhcloudImage>.Fail(failure)
            : OvhcloudResult<OvhcloudImage>.Accept(OvhcloudWireMapper.ToImage(read.Value!, call.Operation));
    }

    public async Task<OvhcloudResult<OvhcloudInstance>> CreateInstanceAsync(
        OvhcloudNewInstance instance,
        CancellationToken ct)
    {
        var call = OvhcloudCall.Post(
            "create instance",
            OvhcloudPaths.Instances(_project),
            new OvhcloudCreateInstanceWire(
                instance.Name, instance.Region, instance.FlavorId, instance.ImageId, instance.UserData));
        // The create reply is mapped only to learn the new instance's id. The instance finally
        // returned comes from polling, not from this reply.
        var accepted = await _sender.SendAsync<OvhcloudInstanceWire>(call, ct);
        if (accepted.Failure is { } failure)
        {
            return OvhcloudResult<OvhcloudInstance>.Fail(failure);
        }

        var id = OvhcloudWireMapper.ToInstance(accepted.Value!, call.Operation).Id;
        // Any read passes the first check. The wait ends once a read shows Running with an IPv4
        // address, so the returned instance already has an address.
        var usable = await _waiter.WaitForAsync(
            id,
            call.Operation,
            _ => true,
            read => read.Status == OvhcloudInstanceStatus.Running && read.Ipv4Address is not null,
            OvhcloudPolling.CreateWait,
            ct);
        return OvhcloudResult<OvhcloudInstance>.Accept(usable);
    }

    /// <summary>
    /// The wait for start ends on a Running read.
    /// </summary>
    public Task<OvhcloudResult> StartAsync(string id, CancellationToken ct)
        => ChangeAsync(
            OvhcloudCall.Post("start instance", OvhcloudPaths.InstanceAction(_project, id, OvhcloudPaths.StartAction)),
            id,
            read => read.Status == OvhcloudInstanceStatus.Running,
            ct);

    /// <summary>
    /// The wait for stop ends on a Stopped read.
    /// </summary>
    public Task<OvhcloudResult> StopAsync(string id, CancellationToken ct)
        => ChangeAsync(
            OvhcloudCall.Post("stop instance", OvhcloudPaths.InstanceAction(_project, id, OvhcloudPaths.StopAction)),
            id,
            read => read.Status == OvhcloudInstanceStatus.Stopped,
            ct);

    public Task<OvhcloudResult> RebootAsync(string id, CancellationToken ct)
    {
        // Reboot sends a body of "soft" and returns the sender's result directly, with no wait on
        // the instance state.
        var call = OvhcloudCall.Post(
            "reboot instance", OvhcloudPaths.InstanceAction(_project, id, OvhcloudPaths.RebootAction), new OvhcloudRebootWire("soft"));
        return _sender.SendAsync(call, ct);
    }

    public async Task<OvhcloudResult> DeleteInstanceAsync(string id, CancellationToken ct)
    {
        var call = OvhcloudCall.Delete("delete instance", OvhcloudPaths.Instance(_project, id));
        var deleted = await _sender.SendAsync(call, ct);
        // A failed delete is returned at once and nothing is polled.
        if (deleted.Failure is not null)
        {
            return deleted;
        }

        // The wait's own result is discarded, and the delete's send result is what comes back.
        await _waiter.WaitUntilGoneAsync(id, call.Operation, OvhcloudPolling.ChangeWait, ct);
        return deleted;
    }

    public async Task<OvhcloudResult> ReinstallAsync(string id, string imageId, CancellationToken ct)
    {
        var call = OvhcloudCall.Post(
            "reinstall instance",
            OvhcloudPaths.InstanceAction(_project, id, OvhcloudPaths.ReinstallAction),
            new OvhcloudReinstallWire(imageId));
        var sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is not null)
        {
            return sent;
        }

        // Only this wait gives a first check that passes on Changing alone. The other waits accept
        // any read there. The second check then requires Running.
        await _waiter.WaitForAsync(
            id,
            call.Operation,
            read => read.Status == OvhcloudInstanceStatus.Changing,
            read => read.Status == OvhcloudInstanceStatus.Running,
            OvhcloudPolling.ChangeWait,
            ct);
        // The reinstall returns the send result, not anything read during the wait.
        return sent;
    }

    public async Task<OvhcloudResult> ResizeAsync(string id, string flavorId, CancellationToken ct)
    {
        var call = OvhcloudCall.Post(
            "resize instance",
            OvhcloudPaths.InstanceAction(_project, id, OvhcloudPaths.ResizeAction),
            new OvhcloudResizeWire(flavorId));
        var sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is not null)
        {
            return sent;
        }

        // The resize counts as done only when the read flavor id equals the requested flavorId and
        // the instance reports IsSettled. A Running status alone is not enough.
        await _waiter.WaitForAsync(
            id,
            call.Operation,
            _ => true,
            read => read.FlavorId == flavorId && read.IsSettled,
            OvhcloudPolling.ChangeWait,
            ct);
        return sent;
    }

    public async Task<OvhcloudResult<Uri>> OpenConsoleAsync(string id, CancellationToken ct)
    {
        // The console is opened with a POST to the VNC action. The reply is mapped to a Uri rather
        // than to an instance.
        var call = OvhcloudCall.Post("open console", OvhcloudPaths.InstanceAction(_project, id, OvhcloudPaths.VncAction));
        var read = await _sender.SendAsync<OvhcloudVncWire>(call, ct);
        return read.Failure is { } failure
            ? OvhcloudResult<Uri>.Fail(failure)
            : OvhcloudResult<Uri>.Accept(OvhcloudWireMapper.ToConsoleAddress(read.Value!, call.Operation));
    }

    /// <summary>
    /// Returns an empty list for a null region, which leaves the region filter out of the query.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> RegionQuery(string? region)
        => region is null ? [] : [new KeyValuePair<string, string>("region", region)];

    /// <summary>
    /// Returns a listed wire, throwing when the list holds an empty entry instead of carrying on without it.
    /// </summary>
    private static TWire Present<TWire>(TWire? wire, string operation) where TWire : class
        => wire ?? throw new OvhcloudApiException(
            OvhcloudApiFailureKind.Unexpected, operation, "the list holds an empty entry");

    /// <summary>
    /// Sends a change and, when it was accepted, waits until the instance reaches the requested state.
    /// </summary>
    private async Task<OvhcloudResult> ChangeAsync(
        OvhcloudCall call,
        string id,
        Func<OvhcloudInstance, bool> reached,
        CancellationToken ct)
    {
        // Shared by start and stop. A failed send returns before any polling.
        var sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is not null)
        {
            return sent;
        }

        // Any read passes the first check, and only the caller's reached test decides when the
        // wait ends. Both start and stop use the ChangeWait polling settings.
        await _waiter.WaitForAsync(id, call.Operation, _ => true, reached, OvhcloudPolling.ChangeWait, ct);
        return sent;
    }
}

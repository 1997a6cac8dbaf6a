/*
 * Answers read requests against a cloud project: the usage and console reads start from one
 * service's instance, the image and plan catalogs filter one region's listing, the server listing
 * joins every instance with flavor names, and the connection test probes the instance listing.
 * Provider failures become panel refusals through OvhcloudInstanceAccess.ValueFor or
 * OvhcloudErrors.ToRefusal. Suspension is never read from the provider; it comes from the marks
 * store, keyed by instance id. A set Suspended mark therefore overrides the status the provider
 * reports.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Application;

/// <summary>Reads over a package's cloud project — usage, console, plans, images — and the project's whole roster.</summary>
internal sealed class OvhcloudReadOperations
{
    /// <summary>
    /// The only time source here; it supplies the ReadAt stamp of a usage reading.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Queried with the instance id and OvhcloudMark.Suspended by the usage, console and listing
    /// reads.
    /// </summary>
    private readonly IOvhcloudMarks _marks;

    /// <summary>Wires the reads over the suspension marks and the clock.</summary>
    public OvhcloudReadOperations(TimeProvider time, IOvhcloudMarks marks)
    {
        _time = time;
        _marks = marks;
    }

    /// <summary>The usage reading — the drawn flavor's capacity beside the instance's own outgoing traffic.</summary>
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(IOvhcloudApi api, PanelService service, CancellationToken ct)
    {
        // A load failure ends the read at once, mapped by ValueFor, before any flavor or mark
        // lookup.
        OvhcloudResult<OvhcloudInstance> loaded = await OvhcloudInstanceAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return OvhcloudInstanceAccess.ValueFor<VirtualServerUsage>(failure);
        }

        OvhcloudInstance instance = loaded.Value!;
        OvhcloudResult<OvhcloudFlavor> flavor = await api.GetFlavorAsync(instance.FlavorId, ct);
        // Only NotFound passes through and leaves the capacity unknown; any other flavor failure,
        // such as AccessDenied, refuses the whole reading.
        if (flavor.Failure is { } flavorFailure && flavorFailure != OvhcloudFailure.NotFound)
        {
            return OvhcloudInstanceAccess.ValueFor<VirtualServerUsage>(flavorFailure);
        }

        // A flavor gone from the catalog is reported with its capacity unknown — the instance itself remains the fact.
        OvhcloudFlavor? plan = flavor.Failure is null ? flavor.Value : null;
        // The mark goes into StateOf, which returns Suspended before it looks at the provider
        // status.
        bool suspended = await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct);
        // Only the memory and disk totals come from the flavor, and only outgoing traffic comes
        // from the instance; every other figure is left null.
        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            StateOf(instance, suspended),
            UsagePercent: null,
            MemoryUsedBytes: null,
            MemoryTotalBytes: plan?.MemoryBytes,
            DiskUsedBytes: null,
            DiskTotalBytes: plan?.DiskBytes,
            BandwidthUsedBytes: instance.OutgoingTrafficBytes,
            BandwidthTotalBytes: null,
            ReadAt: _time.GetUtcNow()));
    }

    /// <summary>Opens the provider's browser console on a running, unsuspended instance.</summary>
    public async Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        IOvhcloudApi api,
        PanelService service,
        CancellationToken ct)
    {
        OvhcloudResult<OvhcloudInstance> loaded = await OvhcloudInstanceAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return OvhcloudInstanceAccess.ValueFor<VirtualServerConsole>(failure);
        }

        OvhcloudInstance instance = loaded.Value!;
        // This check runs before the settled and Running checks, so a suspended instance is
        // refused with AccountSuspended even when it is stopped.
        if (await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct))
        {
            return ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(PanelRefusalReason.AccountSuspended);
        }

        OvhcloudInstanceAccess.RequireSettled(instance);
        // Any status other than Running, for example Stopped, gives NotPossible rather than a
        // console attempt.
        if (instance.Status != OvhcloudInstanceStatus.Running)
        {
            return ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(PanelRefusalReason.NotPossible);
        }

        // The link is handed back in absolute form with no expiry, because none is known here.
        OvhcloudResult<Uri> link = await api.OpenConsoleAsync(instance.Id, ct);
        return link.Failure is { } consoleFailure
            ? OvhcloudInstanceAccess.ValueFor<VirtualServerConsole>(consoleFailure)
            : ValueResult<VirtualServerConsole, PanelRefusalReason>.Done(
                new VirtualServerConsole(link.Value!.AbsoluteUri, ExpiresAt: null));
    }

    /// <summary>The regional image catalog — only the active images of the region, each one once.</summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        IOvhcloudApi api,
        string region,
        CancellationToken ct)
    {
        // A null or invalid region is refused before any API call is made.
        if (region is null || !OvhcloudRegions.IsValid(region))
        {
            return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused(PanelRefusalReason.NotPossible);
        }

        OvhcloudResult<IReadOnlyList<OvhcloudImage>> images = await api.ListImagesAsync(region, ct);
        if (images.Failure is { } failure)
        {
            return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused(OvhcloudErrors.ToRefusal(failure));
        }

        // Entries from another region are dropped even if the API returns them. DistinctBy keeps
        // the first entry for each id. The ordinal sort puts uppercase before lowercase, so
        // "Ubuntu" comes before "debian".
        IReadOnlyList<VirtualServerImage> list = images.Value!
            .Where(image => image.IsActive && image.Region == region && !string.IsNullOrEmpty(image.Id))
            .DistinctBy(image => image.Id)
            .OrderBy(image => image.Name, StringComparer.Ordinal)
            .Select(image => new VirtualServerImage(image.Id, image.Name))
            .ToList();
        return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(list);
    }

    /// <summary>The regional plan catalog — only available Linux flavors, each one by the capacity it sells.</summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        IOvhcloudApi api,
        string region,
        CancellationToken ct)
    {
        if (region is null || !OvhcloudRegions.IsValid(region))
        {
            return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(PanelRefusalReason.NotPossible);
        }

        OvhcloudResult<IReadOnlyList<OvhcloudFlavor>> flavors = await api.ListFlavorsAsync(region, ct);
        if (flavors.Failure is { } failure)
        {
            return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(OvhcloudErrors.ToRefusal(failure));
        }

        // Plans are keyed by flavor name, not id, so two regional flavors that share a name
        // collapse into the first one. Only flavors whose OsType equals the lifecycle operations'
        // Linux constant are offered.
        IReadOnlyList<VirtualServerPlan> list = flavors.Value!
            .Where(flavor => flavor.Available && flavor.Region == region && flavor.OsType == OvhcloudLifecycleOperations.LinuxOsType && !string.IsNullOrEmpty(flavor.Name))
            .DistinctBy(flavor => flavor.Name)
            .OrderBy(flavor => flavor.Name, StringComparer.Ordinal)
            .Select(flavor => new VirtualServerPlan(flavor.Name, flavor.Vcpus, flavor.MemoryBytes, flavor.DiskBytes))
            .ToList();
        return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(list);
    }

    /// <summary>The account listing — every instance of the project that has not been deleted, flag and locator together.</summary>
    public async Task<PanelAccountListResult> ListServersAsync(IOvhcloudApi api, string? cursor, CancellationToken ct)
    {
        // The whole roster is returned on the first page with no next cursor, so any cursor value
        // means an empty final page.
        if (cursor is not null)
        {
            return PanelAccountListResult.Page([], nextCursor: null);
        }

        // Both listings are requested with no region, so the flavor names below are looked up over
        // the same unrestricted scope.
        OvhcloudResult<IReadOnlyList<OvhcloudInstance>> instances = await api.ListInstancesAsync(region: null, ct);
        if (instances.Failure is { } instancesFailure)
        {
            return PanelAccountListResult.Refused(OvhcloudErrors.ToRefusal(instancesFailure));
        }

        OvhcloudResult<IReadOnlyList<OvhcloudFlavor>> flavors = await api.ListFlavorsAsync(region: null, ct);
        if (flavors.Failure is { } flavorsFailure)
        {
            return PanelAccountListResult.Refused(OvhcloudErrors.ToRefusal(flavorsFailure));
        }

        // Grouping first keeps ToDictionary from throwing on a repeated flavor id; the first name
        // wins. An instance whose flavor id is absent gets a null plan name from
        // GetValueOrDefault.
        var names = flavors.Value!.GroupBy(flavor => flavor.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Name, StringComparer.Ordinal);

        var accounts = new List<PanelAccount>();
        // Only Deleted instances are skipped; Blocked ones are still listed. The account status
        // reflects the mark alone, never the power status.
        foreach (OvhcloudInstance instance in instances.Value!.Where(instance => instance.Status != OvhcloudInstanceStatus.Deleted))
        {
            // One mark lookup per instance, awaited in turn, so the listing costs as many store
            // reads as there are instances.
            bool suspended = await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct);
            PanelAccountStatus status = suspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active;
            accounts.Add(new PanelAccount(instance.Id, instance.Name, status, names.GetValueOrDefault(instance.FlavorId)) { IpAddress = instance.Ipv4Address });
        }

        return PanelAccountListResult.Page(accounts, nextCursor: null);
    }

    /// <summary>Proves the admin link reaches the project at all.</summary>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(IOvhcloudApi api, CancellationToken ct)
    {
        try
        {
            // Success reports the number of instances as its count and no version.
            OvhcloudResult<IReadOnlyList<OvhcloudInstance>> instances = await api.ListInstancesAsync(region: null, ct);
            // Only AccessDenied and NotFound map to outcomes. Any other failure value throws
            // InvalidOperationException, which the OvhcloudApiException handler below does not
            // catch.
            return instances.Failure switch
            {
                null => PanelConnectionTestResult.Connected(
                    version: null,
                    instances.Value!.Count),
                OvhcloudFailure.AccessDenied => PanelConnectionTestResult.Failed(PanelConnectionOutcome.Forbidden),
                OvhcloudFailure.NotFound => PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotReachable),
                _ => throw new InvalidOperationException("The failure is a value this code does not handle.")
            };
        }
        catch (OvhcloudApiException)
        {
            // An API exception, rather than a failure value, is reported as an unreachable
            // project.
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotReachable);
        }
    }

    /// <summary>
    /// The instance's status beside the panel-added flag; a set suspension mark wins over the status.
    /// </summary>
    private static VirtualServerPowerState? StateOf(OvhcloudInstance instance, bool suspended)
    {
        // Suspension is checked first, so a suspended Running instance reads as Suspended.
        if (suspended)
        {
            return VirtualServerPowerState.Suspended;
        }

        // Blocked and Deleted have no matching power state and yield null; any status not listed
        // here throws.
        return instance.Status switch
        {
            OvhcloudInstanceStatus.Running => VirtualServerPowerState.Running,
            OvhcloudInstanceStatus.Stopped => VirtualServerPowerState.Stopped,
            OvhcloudInstanceStatus.Changing => VirtualServerPowerState.Changing,
            OvhcloudInstanceStatus.Blocked or OvhcloudInstanceStatus.Deleted => null,
            _ => throw new InvalidOperationException("The status is a value this code does not handle.")
        };
    }
}

/*
 * Changes the plan of an existing instance and answers root-password reset requests. Both methods
 * first load the instance from the service through OvhcloudInstanceAccess.LoadAsync and map load
 * failures through its helpers. ChangePlanAsync refuses while the suspended mark is set, then
 * compares the current and requested flavors within the instance's region and calls ResizeAsync
 * only when the move is allowed. ResetRootPasswordAsync reports NotSupported once the instance
 * loads.
 */
using Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Application;

/// <summary>Changes to a running instance: its plan and its root access.</summary>
internal sealed class OvhcloudMaintenanceOperations
{
    private readonly ILogger _logger;
    private readonly IOvhcloudMarks _marks;

    public OvhcloudMaintenanceOperations(ILogger logger, IOvhcloudMarks marks)
    {
        _logger = logger;
        _marks = marks;
    }

    public async Task<PanelActionResult> ChangePlanAsync(
        IOvhcloudApi api, PanelChangePackageContext context, CancellationToken ct)
    {
        OvhcloudResult<OvhcloudInstance> loaded =
            await OvhcloudInstanceAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } loadFailure)
        {
            return OvhcloudInstanceAccess.ActionFor(loadFailure);
        }

        OvhcloudInstance instance = loaded.Value!;
        if (await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct))
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidState);
        }

        OvhcloudInstanceAccess.RequireSettled(instance);

        OvhcloudResult<IReadOnlyList<OvhcloudFlavor>> flavors =
            await api.ListFlavorsAsync(instance.Region, ct);
        if (flavors.Failure is { } flavorFailure)
        {
            return PanelActionResult.Refused(OvhcloudErrors.ToRefusal(flavorFailure));
        }

        // Only flavors in the instance's region are considered. The current flavor is matched by
        // id with no OS filter, while the requested one is matched by package name and the "linux"
        // OS type.
        List<OvhcloudFlavor> offering = flavors.Value!
            .Where((OvhcloudFlavor flavor) => flavor.Region == instance.Region)
            .ToList();
        OvhcloudFlavor? current = offering.FirstOrDefault(
            (OvhcloudFlavor flavor) => flavor.Id == instance.FlavorId);
        OvhcloudFlavor? requested = offering.FirstOrDefault(
            (OvhcloudFlavor flavor) => flavor.Name == context.Package.Name
                && flavor.OsType == OvhcloudLifecycleOperations.LinuxOsType);
        if (requested is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.PackageUnavailable);
        }

        // Asking for the flavor the instance already has returns AlreadyDone without calling the
        // API, so a repeated request does nothing.
        if (requested.Id == instance.FlavorId)
        {
            return PanelActionResult.AlreadyDone();
        }

        // A smaller disk is refused: for example a current 50 GB flavor and a requested 25 GB one
        // give Validation. If the current flavor is not in the offering, this check is skipped.
        if (current is not null && requested.DiskGigabytes < current.DiskGigabytes)
        {
            return PanelActionResult.Refused(PanelRefusalReason.Validation);
        }

        // Orderability is checked only after the disk check, so a shrink is reported as Validation
        // even when the flavor also cannot be ordered.
        if (!requested.CanOrder)
        {
            return PanelActionResult.Refused(PanelRefusalReason.CapacityUnavailable);
        }

        OvhcloudResult resize = await api.ResizeAsync(instance.Id, requested.Id, ct);
        if (resize.Failure is { } failure)
        {
            return OvhcloudInstanceAccess.ActionFor(failure);
        }

        _logger.LogInformation(
            "OVHcloud instance of service {ServiceId} moved to another plan.",
            context.Service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>>
        ResetRootPasswordAsync(IOvhcloudApi api, PanelChangePasswordContext context, CancellationToken ct)
    {
        OvhcloudResult<OvhcloudInstance> loaded =
            await OvhcloudInstanceAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } loadFailure)
        {
            return OvhcloudInstanceAccess.ValueFor<VirtualServerRootPassword>(loadFailure);
        }

        // Load failures return first, so a missing or unreachable instance reports that failure
        // rather than NotSupported.
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotSupported();
    }
}

/*
 * Creates, deletes and reinstalls OVHcloud instances for the panel, and turns every API failure
 * into a panel refusal. CreateAsync checks the request locally first. It then lists the region's
 * instances to find an earlier attempt with the same name, and only after that resolves a Linux
 * flavor and an active image in that region and creates the instance with the SSH key in its user
 * data. TerminateAsync and RebuildAsync work from the service's provisioning reference and share
 * the per-instance marks store. Termination clears the marks, and rebuild refuses while the
 * suspended mark is set. No root password is ever returned, and results are flagged SSH-key-only.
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

/// <summary>The creation and deletion of OVHcloud instances.</summary>
internal sealed class OvhcloudLifecycleOperations
{
    /// <summary>The operating-system family every plan and image is resolved within.</summary>
    public const string LinuxOsType = "linux";

    private readonly ILogger _logger;
    /// <summary>
    /// Per-instance marks: read here for the suspended mark, and cleared once an instance is
    /// deleted or found already gone.
    /// </summary>
    private readonly IOvhcloudMarks _marks;

    public OvhcloudLifecycleOperations(ILogger logger, IOvhcloudMarks marks)
    {
        _logger = logger;
        _marks = marks;
    }

    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        IOvhcloudApi api, VirtualServerCreateContext context, string? region, CancellationToken ct)
    {
        // These local checks run before any API call, so malformed input is refused without
        // network traffic, and the order decides which reason is reported when several checks
        // fail.
        if (!OvhcloudNames.IsValid(context.Name))
        {
            return Refused(PanelRefusalReason.Validation);
        }

        if (string.IsNullOrWhiteSpace(context.Plan.Name))
        {
            return Refused(PanelRefusalReason.PackageUnavailable);
        }

        if (string.IsNullOrWhiteSpace(context.ImageId))
        {
            return Refused(PanelRefusalReason.ImageUnavailable);
        }

        // A missing key is refused as Validation, the same reason as a key that is present but
        // malformed.
        string? key = context.SshPublicKey;
        if (key is null || !OvhcloudSshKeys.IsValid(key))
        {
            return Refused(PanelRefusalReason.Validation);
        }

        if (region is null || !OvhcloudRegions.IsValid(region))
        {
            return Refused(PanelRefusalReason.Validation);
        }

        OvhcloudResult<IReadOnlyList<OvhcloudInstance>> instances =
            await api.ListInstancesAsync(region, ct);
        if (instances.Failure is { } listFailure)
        {
            return Refused(OvhcloudErrors.ToRefusal(listFailure));
        }

        // Only same-named instances whose status is not Deleted count as holders, so a deleted
        // instance does not block reusing its name.
        List<OvhcloudInstance> holders = instances.Value!
            .Where((OvhcloudInstance instance) => instance.Name == context.Name
                && instance.Status != OvhcloudInstanceStatus.Deleted)
            .ToList();
        // When a holder exists, EarlierAttempt decides the outcome and nothing new is created, so
        // a repeated create with the same name does not make a second instance.
        if (holders.Count > 0)
        {
            return EarlierAttempt(holders);
        }

        OvhcloudResult<IReadOnlyList<OvhcloudFlavor>> flavors = await api.ListFlavorsAsync(region, ct);
        if (flavors.Failure is { } flavorFailure)
        {
            return Refused(OvhcloudErrors.ToRefusal(flavorFailure));
        }

        // The first flavor matching plan name, the "linux" OS type and the requested region is
        // used. No match gives PackageUnavailable, while a match that cannot be ordered gives
        // CapacityUnavailable.
        OvhcloudFlavor? flavor = flavors.Value!
            .FirstOrDefault((OvhcloudFlavor candidate) => candidate.Name == context.Plan.Name
                && candidate.OsType == LinuxOsType
                && candidate.Region == region);
        if (flavor is null)
        {
            return Refused(PanelRefusalReason.PackageUnavailable);
        }

        if (!flavor.CanOrder)
        {
            return Refused(PanelRefusalReason.CapacityUnavailable);
        }

        OvhcloudResult<OvhcloudImage> image = await api.GetImageAsync(context.ImageId, ct);
        if (image.Failure is { } imageFailure)
        {
            // NotFound is reported as ImageUnavailable rather than through the general mapping, so
            // an unknown image id reads as an image problem.
            return imageFailure == OvhcloudFailure.NotFound
                ? Refused(PanelRefusalReason.ImageUnavailable)
                : Refused(OvhcloudErrors.ToRefusal(imageFailure));
        }

        // An image from another region or one that is not active is refused just like a missing
        // one.
        if (image.Value!.Region != region || !image.Value.IsActive)
        {
            return Refused(PanelRefusalReason.ImageUnavailable);
        }

        // The text from OvhcloudUserData.ForKey is encoded as UTF-8 and then base64 before it is
        // sent.
        OvhcloudNewInstance instance = new(
            Name: context.Name,
            Region: region,
            FlavorId: flavor.Id,
            ImageId: image.Value.Id,
            UserData: Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(OvhcloudUserData.ForKey(key))));
        OvhcloudResult<OvhcloudInstance> created = await api.CreateInstanceAsync(instance, ct);
        if (created.Failure is { } createFailure)
        {
            return Refused(OvhcloudErrors.ToRefusal(createFailure));
        }

        _logger.LogInformation(
            "OVHcloud instance created for service {ServiceId}.", context.Service.ServiceId);
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(Described(created.Value!));
    }

    public async Task<PanelActionResult> TerminateAsync(
        IOvhcloudApi api, PanelService service, CancellationToken ct)
    {
        // A reference that cannot be parsed is treated as having nothing to delete and is reported
        // as AlreadyDone, not as a refusal.
        if (!OvhcloudReferences.TryParse(service.ProvisioningRef, out string id))
        {
            return PanelActionResult.AlreadyDone();
        }

        OvhcloudResult delete = await api.DeleteInstanceAsync(id, ct);
        if (delete.Failure is { } failure)
        {
            // Failures other than NotFound return before the marks are cleared, so the marks stay
            // in place for a later retry.
            if (failure != OvhcloudFailure.NotFound)
            {
                return PanelActionResult.Refused(OvhcloudErrors.ToRefusal(failure));
            }

            // NotFound means the instance is already gone, so its marks are still cleared and the
            // result is AlreadyDone.
            await _marks.ClearAsync(id, ct);
            return PanelActionResult.AlreadyDone();
        }

        await _marks.ClearAsync(id, ct);
        _logger.LogInformation(
            "OVHcloud instance of service {ServiceId} deleted.", service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        IOvhcloudApi api, VirtualServerRebuildContext context, CancellationToken ct)
    {
        OvhcloudResult<OvhcloudInstance> loaded =
            await OvhcloudInstanceAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } loadFailure)
        {
            return OvhcloudInstanceAccess.ValueFor<VirtualServerRootPassword>(loadFailure);
        }

        OvhcloudInstance instance = loaded.Value!;
        // The suspended mark is checked before the image id and before any image lookup, so a
        // suspended instance is refused as InvalidState whatever image was asked for.
        if (await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct))
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>
                .Refused(PanelRefusalReason.InvalidState);
        }

        if (string.IsNullOrWhiteSpace(context.ImageId))
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>
                .Refused(PanelRefusalReason.ImageUnavailable);
        }

        OvhcloudInstanceAccess.RequireSettled(instance);

        OvhcloudResult<OvhcloudImage> image = await api.GetImageAsync(context.ImageId, ct);
        if (image.Failure is { } imageFailure)
        {
            return imageFailure == OvhcloudFailure.NotFound
                ? ValueResult<VirtualServerRootPassword, PanelRefusalReason>
                    .Refused(PanelRefusalReason.ImageUnavailable)
                : OvhcloudInstanceAccess.ValueFor<VirtualServerRootPassword>(imageFailure);
        }

        // The image must be in the instance's own region, not in a region passed by the caller,
        // and it must be active.
        if (image.Value!.Region != instance.Region || !image.Value.IsActive)
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>
                .Refused(PanelRefusalReason.ImageUnavailable);
        }

        OvhcloudResult reinstall = await api.ReinstallAsync(instance.Id, image.Value.Id, ct);
        if (reinstall.Failure is { } failure)
        {
            return OvhcloudInstanceAccess.ValueFor<VirtualServerRootPassword>(failure);
        }

        _logger.LogInformation(
            "OVHcloud instance of service {ServiceId} reinstalled.", context.Service.ServiceId);
        // Plaintext is null and SshKeyOnly is set, because the reinstall produces no password to
        // hand back.
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>
            .Done(new VirtualServerRootPassword(Plaintext: null) { SshKeyOnly = true });
    }

    private static ValueResult<VirtualServerInstance, PanelRefusalReason> Refused(
        PanelRefusalReason reason)
    {
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(reason);
    }

    private static VirtualServerInstance Described(OvhcloudInstance instance)
    {
        return new VirtualServerInstance(
            instance.Id,
            PublicIpv4: instance.Ipv4Address,
            PublicIpv6: instance.Ipv6Address,
            InitialPassword: null) { SshKeyOnly = true };
    }

    /// <summary>
    /// Two or more holders give NameTaken because none of them can be picked. Exactly one holder is
    /// described and returned as AlreadyDone. For example, two non-deleted instances both named
    /// web1 lead to NameTaken.
    /// </summary>
    private static ValueResult<VirtualServerInstance, PanelRefusalReason> EarlierAttempt(
        IReadOnlyList<OvhcloudInstance> holders)
    {
        if (holders.Count > 1)
        {
            return Refused(PanelRefusalReason.NameTaken);
        }

        OvhcloudInstanceAccess.RequireSettled(holders[0]);
        return ValueResult<VirtualServerInstance, PanelRefusalReason>
            .AlreadyDone(Described(holders[0]));
    }
}

using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Application;

/// <summary>
/// Loads a service's instance and turns an OVHcloud failure into the panel's answer.
/// </summary>
internal static class OvhcloudInstanceAccess
{
    /// <summary>
    /// Loads the service's instance.
    /// </summary>
    /// <param name="api">The OVHcloud client.</param>
    /// <param name="service">The service.</param>
    /// <param name="ct">Carried into the call.</param>
    /// <returns>The instance, or the failure OVHcloud raised.</returns>
    public static async Task<OvhcloudResult<OvhcloudInstance>> LoadAsync(
        IOvhcloudApi api,
        PanelService service,
        CancellationToken ct)
    {
        // An unreadable ref is answered as NotFound without calling OVHcloud, so the panel treats
        // the service as having no instance.
        if (!OvhcloudReferences.TryParse(service.ProvisioningRef, out var id))
        {
            return OvhcloudResult<OvhcloudInstance>.Fail(OvhcloudFailure.NotFound);
        }

        // Any failure from the client passes through unchanged.
        var result = await api.GetInstanceAsync(id, ct);
        // Value is read only when Failure is null, since it throws otherwise. A deleted instance
        // is reported as absent so that no action is taken on it.
        if (result.Failure == null && result.Value.Status == OvhcloudInstanceStatus.Deleted)
        {
            return OvhcloudResult<OvhcloudInstance>.Fail(OvhcloudFailure.NotFound);
        }

        return result;
    }

    /// <summary>
    /// Turns a refusal into the panel's refusal.
    /// </summary>
    /// <param name="failure">Why OVHcloud refused.</param>
    /// <returns>The panel's answer.</returns>
    public static PanelActionResult ActionFor(OvhcloudFailure failure) => failure switch
    {
        OvhcloudFailure.NotFound => PanelActionResult.NotFound(),
        _ => PanelActionResult.Refused(OvhcloudErrors.ToRefusal(failure)),
    };

    /// <summary>
    /// Turns a refusal into the panel's refusal, and lets an accepted request through.
    /// </summary>
    /// <param name="result">What OVHcloud said.</param>
    /// <param name="onSuccess">What to answer when the request was accepted.</param>
    /// <returns>The panel's answer.</returns>
    public static PanelActionResult ActionFor(OvhcloudResult result, PanelActionResult onSuccess)
        => result.Failure is { } failure ? ActionFor(failure) : onSuccess;

    /// <summary>
    /// Turns a refusal into the panel's refusal for a request that would have answered with a value.
    /// </summary>
    /// <typeparam name="T">The reading OVHcloud would have answered with.</typeparam>
    /// <param name="failure">Why OVHcloud refused.</param>
    /// <returns>The panel's answer.</returns>
    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(OvhcloudFailure failure)
        where T : class
        => failure switch
        {
            // NotFound maps to the panel's own not-found answer rather than a refusal, matching
            // ActionFor.
            OvhcloudFailure.NotFound => ValueResult<T, PanelRefusalReason>.NotFound(),
            _ => ValueResult<T, PanelRefusalReason>.Refused(OvhcloudErrors.ToRefusal(failure)),
        };

    /// <summary>
    /// Stops an action until an instance settles.
    /// </summary>
    /// <param name="instance">The instance to test.</param>
    public static void RequireSettled(OvhcloudInstance instance)
    {
        // This throws instead of returning a result, so callers must expect an
        // OvhcloudApiException of kind Unsettled.
        if (!instance.IsSettled)
        {
            throw new OvhcloudApiException(
                OvhcloudApiFailureKind.Unsettled,
                "the instance is changing state or is in a state the plugin does not act on");
        }
    }
}

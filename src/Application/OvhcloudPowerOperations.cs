/*
 * Carries out start, stop, reboot, suspend and unsuspend for a panel service backed by an OVHcloud
 * instance. Each public method first loads the instance through OvhcloudInstanceAccess and turns a
 * load failure straight into an action result. Suspension is a mark kept in IOvhcloudMarks per
 * instance id: start and reboot refuse while it is set, suspend sets it and stops the instance,
 * and unsuspend only clears it.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Application;

internal sealed class OvhcloudPowerOperations
{
	private readonly ILogger _logger;

	/// <summary>
	/// Holds the Suspended mark per instance id, read by start, reboot, suspend and unsuspend.
	/// </summary>
	private readonly IOvhcloudMarks _marks;

	public OvhcloudPowerOperations(ILogger logger, IOvhcloudMarks marks)
	{
		_logger = logger;
		_marks = marks;
	}

	public async Task<PanelActionResult> StartAsync(IOvhcloudApi api, PanelService service, CancellationToken ct)
	{
		OvhcloudResult<OvhcloudInstance> loaded = await OvhcloudInstanceAccess.LoadAsync(api, service, ct);
		if (loaded.Failure is { } failure)
		{
			return OvhcloudInstanceAccess.ActionFor(failure);
		}
		OvhcloudInstance instance = loaded.Value;
		// Checked before the status, so a suspended service that is already running is refused
		// rather than reported as AlreadyDone.
		if (await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct))
		{
			return PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);
		}
		OvhcloudInstanceAccess.RequireSettled(instance);
		if (instance.Status == OvhcloudInstanceStatus.Running)
		{
			return PanelActionResult.AlreadyDone();
		}
		return OvhcloudInstanceAccess.ActionFor(await api.StartAsync(instance.Id, ct), PanelActionResult.Done());
	}

	public async Task<PanelActionResult> StopAsync(IOvhcloudApi api, PanelService service, CancellationToken ct)
	{
		OvhcloudResult<OvhcloudInstance> loaded = await OvhcloudInstanceAccess.LoadAsync(api, service, ct);
		if (loaded.Failure is { } failure)
		{
			return OvhcloudInstanceAccess.ActionFor(failure);
		}
		// Stop does not check the Suspended mark, so a suspended instance can still be stopped.
		return await StopLoadedAsync(api, loaded.Value, ct);
	}

	public async Task<PanelActionResult> RebootAsync(IOvhcloudApi api, PanelService service, CancellationToken ct)
	{
		OvhcloudResult<OvhcloudInstance> loaded = await OvhcloudInstanceAccess.LoadAsync(api, service, ct);
		if (loaded.Failure is { } failure)
		{
			return OvhcloudInstanceAccess.ActionFor(failure);
		}
		OvhcloudInstance instance = loaded.Value;
		if (await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct))
		{
			return PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);
		}
		OvhcloudInstanceAccess.RequireSettled(instance);
		// Reboot needs a running instance; a stopped one is refused rather than started.
		if (instance.Status != OvhcloudInstanceStatus.Running)
		{
			return PanelActionResult.Refused(PanelRefusalReason.ActionNotAllowed);
		}
		return OvhcloudInstanceAccess.ActionFor(await api.RebootAsync(instance.Id, ct), PanelActionResult.Done());
	}

	public async Task<PanelActionResult> SuspendAsync(IOvhcloudApi api, PanelService service, CancellationToken ct)
	{
		OvhcloudResult<OvhcloudInstance> loaded = await OvhcloudInstanceAccess.LoadAsync(api, service, ct);
		if (loaded.Failure is { } failure)
		{
			return OvhcloudInstanceAccess.ActionFor(failure);
		}
		OvhcloudInstance instance = loaded.Value;
		bool wasMarked = await _marks.IsSetAsync(instance.Id, OvhcloudMark.Suspended, ct);
		// The mark is set before the stop is tried, so if the stop fails the mark stays set and
		// the failed stop result is returned.
		await _marks.SetAsync(instance.Id, OvhcloudMark.Suspended, present: true, ct);
		PanelActionResult stop = await StopLoadedAsync(api, instance, ct);
		bool stopped = stop.Outcome is PanelOperationOutcome.Done or PanelOperationOutcome.AlreadyDone;
		if (!stopped)
		{
			return stop;
		}
		_logger.LogInformation("OVHcloud instance of service {ServiceId} suspended.", service.ServiceId);
		// Gives AlreadyDone only when the mark was already set and the instance was already
		// stopped; an unmarked but stopped instance gives Done, because the mark changed.
		if (!wasMarked || stop.Outcome != PanelOperationOutcome.AlreadyDone)
		{
			return PanelActionResult.Done();
		}
		return PanelActionResult.AlreadyDone();
	}

	public async Task<PanelActionResult> UnsuspendAsync(IOvhcloudApi api, PanelService service, CancellationToken ct)
	{
		OvhcloudResult<OvhcloudInstance> loaded = await OvhcloudInstanceAccess.LoadAsync(api, service, ct);
		if (loaded.Failure is { } failure)
		{
			return OvhcloudInstanceAccess.ActionFor(failure);
		}
		string id = loaded.Value.Id;
		if (!await _marks.IsSetAsync(id, OvhcloudMark.Suspended, ct))
		{
			return PanelActionResult.AlreadyDone();
		}
		// Clearing the mark does not start the instance; it stays stopped until StartAsync is
		// called.
		await _marks.SetAsync(id, OvhcloudMark.Suspended, present: false, ct);
		_logger.LogInformation("OVHcloud instance of service {ServiceId} unsuspended.", service.ServiceId);
		return PanelActionResult.Done();
	}

	/// <summary>
	/// Shared by StopAsync and SuspendAsync on an already loaded instance, so suspend does not load
	/// it a second time.
	/// </summary>
	private static async Task<PanelActionResult> StopLoadedAsync(IOvhcloudApi api, OvhcloudInstance instance, CancellationToken ct)
	{
		OvhcloudInstanceAccess.RequireSettled(instance);
		if (instance.Status == OvhcloudInstanceStatus.Stopped)
		{
			return PanelActionResult.AlreadyDone();
		}
		return OvhcloudInstanceAccess.ActionFor(await api.StopAsync(instance.Id, ct), PanelActionResult.Done());
	}
}

using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;

/// <summary>
/// The settling wait every changing operation shares: poll the instance until the change has
/// begun and the wanted state has arrived, hand it back as soon as that is the case. The
/// "began" check is what keeps the first read from settling on the state that was there before
/// the order was taken. Other states keep the wait going until the patience runs out; a state
/// the plugin does not act on is reported at once.
/// </summary>
internal sealed class OvhcloudWaiter(
    Func<string, CancellationToken, Task<OvhcloudResult<OvhcloudInstance>>> read,
    TimeProvider time
)
{
    private readonly Func<string, CancellationToken, Task<OvhcloudResult<OvhcloudInstance>>> _read = read;
    private readonly TimeProvider _time = time;

    public async Task<OvhcloudInstance> WaitForAsync(
        string id,
        string operation,
        Func<OvhcloudInstance, bool> began,
        Func<OvhcloudInstance, bool> reached,
        TimeSpan patience,
        CancellationToken ct
    )
    {
        var start = _time.GetTimestamp();
        // Once any read satisfies began, changing stays true even if later reads no longer match
        // it.
        var changing = false;

        while (true)
        {
            var read = await _read(id, ct);

            // Any failed read ends the wait, NotFound included, since here the instance is
            // expected to exist.
            if (read.Failure is not null)
            {
                throw new OvhcloudApiException(OvhcloudApiFailureKind.Unexpected, operation, "the instance could not be read while waiting");
            }

            var instance = read.Value!;

            changing = changing || began(instance);

            // The wanted state is tested before the states below. An operation whose wanted state
            // is Rebooting or Reinstalling therefore still returns instead of failing.
            if (changing && reached(instance))
            {
                return instance;
            }

            if (instance.Status is OvhcloudInstanceStatus.Rebooting or OvhcloudInstanceStatus.Reinstalling)
            {
                throw new OvhcloudApiException(OvhcloudApiFailureKind.Unsettled, operation, "the instance fell into a state the plugin does not act on");
            }

            // Patience is checked only after a read, so even zero patience gives one read. Elapsed
            // time comes from the monotonic timestamp, not the wall clock.
            if (_time.GetElapsedTime(start) >= patience)
            {
                throw new OvhcloudApiException(OvhcloudApiFailureKind.Unsettled, operation, changing ? "the instance did not reach the wanted state in time" : "the instance did not show the change in time");
            }

            // The delay runs through the TimeProvider, so a fake provider can advance the wait
            // without real sleeping.
            await Task.Delay(OvhcloudPolling.Interval, _time, ct);
        }
    }

    /// <summary>The wait for a deletion to be final: the instance is unknown to the platform or
    /// listed as deleted.</summary>
    public async Task WaitUntilGoneAsync(string id, string operation, TimeSpan patience, CancellationToken ct)
    {
        var start = _time.GetTimestamp();

        while (true)
        {
            var read = await _read(id, ct);

            // Gone is either an instance the platform no longer knows or one it lists as deleted.
            if (read.Failure == OvhcloudFailure.NotFound || read.Failure is null && read.Value!.Status is OvhcloudInstanceStatus.Deleted)
            {
                return;
            }

            if (read.Failure is not null)
            {
                throw new OvhcloudApiException(OvhcloudApiFailureKind.Unexpected, operation, "the instance could not be read while waiting");
            }

            if (_time.GetElapsedTime(start) >= patience)
            {
                throw new OvhcloudApiException(OvhcloudApiFailureKind.Unsettled, operation, "the instance still exists");
            }

            await Task.Delay(OvhcloudPolling.Interval, _time, ct);
        }
    }
}

using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using OvhcloudApi;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Tests;

/// <summary>
/// The plugin as the panel joins it: over a fresh OVHcloud API stand-in with its shipped account, an
/// in-memory store, and a clock that moves on only while a job waits for its next poll.
/// </summary>
public sealed class PluginRun
{
    /// <summary>The seeded web-01: GRA11, b2-7, running.</summary>
    public const string WebId = "cccccccc-0000-4000-8000-000000000001";

    /// <summary>The seeded db-01: BHS5, b2-7, stopped.</summary>
    public const string DbId = "cccccccc-0000-4000-8000-000000000002";

    public const string Debian = "bbbbbbbb-0000-4000-8000-000000000001";
    public const string Key = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIG3mYbqUDV0eB7XYv1M1X8hZ3Kq9o3mX2pJ4z1Q5dR8W admin@example";

    public PluginRun()
    {
        var http = new HttpClient(new OvhcloudApiStandIn(Path.Combine(AppContext.BaseDirectory, "ovhcloud-account.json")));
        Plugin = new OvhcloudPlugin(http, new InMemoryPluginStore(), NullLogger.Instance, Clock);
    }

    public PollClock Clock { get; } = new();

    public OvhcloudPlugin Plugin { get; }

    public PanelServerConnection Server { get; } = Connection("standInApplicationSecret");

    /// <summary>A connection to the stand-in's account, keyed with the given secret.</summary>
    public static PanelServerConnection Connection(string secret) =>
        new("eu.api.ovh.com", true, null, "standInApplicationKey", secret, "standInConsumerKey", "5a1e0f7c2d3b4a9e8f6d0c1b2a394857");

    /// <summary>The service whose provisioning ref, and service id, is the reference.</summary>
    public static PanelService Service(string reference) => new(reference, reference);

    /// <summary>A create of the named server on the plan, from the image, with <see cref="Key"/>.</summary>
    public static VirtualServerCreateContext Creating(string name, string plan, string image = Debian) =>
        new(new PanelService(name, null), name, new PanelPackage(plan), image, Key);
}

/// <summary>A fake clock that a test steps one poll at a time, and only once a job has set that poll.</summary>
public sealed class PollClock : FakeTimeProvider
{
    private int _polls;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        ITimer timer = base.CreateTimer(callback, state, dueTime, period);
        // Counted once the timer is set, so an advance never runs ahead of the poll it is for, and
        // the request deadlines never see time move while a request is under way.
        if (dueTime == OvhcloudPolling.Interval)
        {
            Interlocked.Increment(ref _polls);
        }

        return timer;
    }

    /// <summary>Moves the clock on past each poll the job waits for, until the job ends.</summary>
    public async Task<T> Settle<T>(Task<T> job)
    {
        for (int advanced = 0, spins = 0; !job.IsCompleted && spins < 4000; spins++)
        {
            if (Volatile.Read(ref _polls) > advanced)
            {
                advanced++;
                Advance(OvhcloudPolling.Interval);
            }
            else
            {
                await Task.WhenAny(job, Task.Delay(5));
            }
        }

        Assert.True(job.IsCompleted, "the job did not end");
        return await job;
    }
}

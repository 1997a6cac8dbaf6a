using System.Net;
using System.Net.Sockets;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using static Renrelia.Hostpanel.Plugins.Ovhcloud.Tests.PluginRun;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Tests;

/// <summary>One test a job, each through OvhcloudPlugin over the stand-in's account.</summary>
public sealed class JobTests
{
    /// <summary>
    /// 2^30, or 1,073,741,824 bytes: plan memory is counted in binary gibibytes, while disk sizes
    /// below are decimal byte counts such as 50_000_000_000.
    /// </summary>
    private const long GiB = 1L << 30;
    private readonly PluginRun _run = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    private OvhcloudPlugin Plugin => _run.Plugin;
    private PanelServerConnection Server => _run.Server;

    [Fact]
    public async Task TestConnection_counts_the_projects_instances()
    {
        var result = await Plugin.TestConnectionAsync(Server, _ct);

        // Connected carries null and the number of instances in the project, two here: the web and
        // db servers listed in the next test.
        Assert.Equal(PanelConnectionTestResult.Connected(null, 2), result);
    }

    [Fact]
    public async Task ListServers_gives_each_instance_with_its_plan_and_public_address()
    {
        var result = await Plugin.ListServersAsync(Server, null, _ct);

        Assert.Equal(
            [
                new PanelAccount(WebId, "web-01", PanelAccountStatus.Active, "b2-7") { IpAddress = "192.0.2.10" },
                new PanelAccount(DbId, "db-01", PanelAccountStatus.Active, "b2-7") { IpAddress = "192.0.2.20" },
            ],
            result.Accounts);
        // Both instances fit on one page, so no cursor comes back.
        Assert.Null(result.NextCursor);
    }

    [Fact]
    public async Task ListPlans_gives_the_regions_available_linux_flavors_by_name()
    {
        var result = await Plugin.ListPlansAsync(Server, "GRA11", _ct);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        // Sorted by name as text, so b2-15 comes before b2-7 because 1 sorts before 7.
        Assert.Equal(
            [
                new VirtualServerPlan("b2-15", 4, 15 * GiB, 100_000_000_000),
                new VirtualServerPlan("b2-7", 2, 7 * GiB, 50_000_000_000),
                new VirtualServerPlan("d2-2", 1, 2 * GiB, 25_000_000_000),
                new VirtualServerPlan("r2-120", 8, 120 * GiB, 400_000_000_000),
            ],
            result.Value!);
    }

    [Fact]
    public async Task ListImages_gives_the_regions_active_linux_images()
    {
        var result = await Plugin.ListImagesAsync(Server, "BHS5", _ct);

        Assert.Equal(
            [
                new VirtualServerImage("bbbbbbbb-0000-4000-8000-000000000011", "Debian 12"),
                new VirtualServerImage("bbbbbbbb-0000-4000-8000-000000000012", "Rocky Linux 9"),
            ],
            result.Value!);
    }

    [Fact]
    public async Task Create_answers_the_running_server_with_its_public_addresses()
    {
        var result = await _run.Clock.Settle(Plugin.CreateAsync(Server, Creating("web-02", "b2-7"), "GRA11", _ct));

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        var created = result.Value!;
        Assert.True(created.SshKeyOnly);
        Assert.Null(created.InitialPassword);
        Assert.Equal(AddressFamily.InterNetworkV6, IPAddress.Parse(created.PublicIpv6!).AddressFamily);
        // The new server must show up in the list with its plan and with its public IPv4 as the
        // listed address.
        var servers = await Plugin.ListServersAsync(Server, null, _ct);
        Assert.Contains(
            new PanelAccount(created.Id, "web-02", PanelAccountStatus.Active, "b2-7") { IpAddress = created.PublicIpv4 },
            servers.Accounts);
    }

    [Fact]
    public async Task Terminate_deletes_the_server()
    {
        var result = await _run.Clock.Settle(Plugin.TerminateAsync(Server, Service(WebId), _ct));

        Assert.Equal(PanelActionResult.Done(), result);
        var servers = await Plugin.ListServersAsync(Server, null, _ct);
        Assert.Equal([DbId], servers.Accounts.Select(account => account.Id));
    }

    [Fact]
    public async Task Rebuild_reinstalls_and_answers_that_access_stays_by_key()
    {
        var result = await _run.Clock.Settle(Plugin.RebuildAsync(
            Server, new VirtualServerRebuildContext(Service(WebId), "bbbbbbbb-0000-4000-8000-000000000002"), _ct));

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        // Rebuild keeps key-only access, so the answer carries no password and sets SshKeyOnly.
        Assert.Equal(new VirtualServerRootPassword(null) { SshKeyOnly = true }, result.Value);
        Assert.Equal(VirtualServerPowerState.Running, await StateOf(WebId));
    }

    [Fact]
    public async Task Start_runs_a_stopped_server()
    {
        // StateOf reads the power state through Usage and StatusOf reads the account status
        // through ListServers; the two are separate, and the Stop, Suspend and Unsuspend tests
        // each check one or both.
        var result = await _run.Clock.Settle(Plugin.StartAsync(Server, Service(DbId), _ct));

        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(VirtualServerPowerState.Running, await StateOf(DbId));
    }

    [Fact]
    public async Task Stop_stops_a_running_server()
    {
        var result = await _run.Clock.Settle(Plugin.StopAsync(Server, Service(WebId), _ct));

        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(VirtualServerPowerState.Stopped, await StateOf(WebId));
    }

    [Fact]
    public async Task Reboot_is_accepted_on_a_running_server()
    {
        var result = await Plugin.RebootAsync(Server, Service(WebId), _ct);

        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(VirtualServerPowerState.Changing, await StateOf(WebId));
    }

    [Fact]
    public async Task Suspend_stops_the_server_and_marks_it_suspended()
    {
        var result = await _run.Clock.Settle(Plugin.SuspendAsync(Server, Service(WebId), _ct));

        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(PanelAccountStatus.Suspended, await StatusOf(WebId));
        // Only the suspended server changes status; the other one stays Active.
        Assert.Equal(PanelAccountStatus.Active, await StatusOf(DbId));
    }

    [Fact]
    public async Task Unsuspend_clears_the_mark_and_leaves_the_server_stopped()
    {
        await _run.Clock.Settle(Plugin.SuspendAsync(Server, Service(WebId), _ct));

        // Unsuspend is not settled and starts nothing, so the power state read afterwards is still
        // Stopped.
        var result = await Plugin.UnsuspendAsync(Server, Service(WebId), _ct);

        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(PanelAccountStatus.Active, await StatusOf(WebId));
        Assert.Equal(VirtualServerPowerState.Stopped, await StateOf(WebId));
    }

    [Fact]
    public async Task ChangePlan_moves_the_server_to_the_larger_flavor()
    {
        var result = await _run.Clock.Settle(Plugin.ChangePlanAsync(
            Server, new PanelChangePackageContext(Service(WebId), new PanelPackage("b2-15")), _ct));

        Assert.Equal(PanelActionResult.Done(), result);
        var usage = (await Plugin.UsageAsync(Server, Service(WebId), _ct)).Value!;
        // After the change Usage reports the b2-15 capacity from the plans test: 15 GiB of memory
        // and 100,000,000,000 bytes of disk.
        Assert.Equal((15 * GiB, 100_000_000_000L), (usage.MemoryTotalBytes, usage.DiskTotalBytes));
    }

    [Fact]
    public async Task ResetRootPassword_is_not_supported_once_the_server_loads()
    {
        var result = await Plugin.ResetRootPasswordAsync(Server, new PanelChangePasswordContext(Service(WebId)), _ct);

        // The job answers with a NotSupported outcome instead of throwing.
        Assert.Equal(PanelOperationOutcome.NotSupported, result.Outcome);
    }

    [Fact]
    public async Task Usage_gives_the_flavors_capacity_and_the_outgoing_traffic()
    {
        var result = await Plugin.UsageAsync(Server, Service(WebId), _ct);

        // The expected usage holds the flavor's 7 GiB and 50,000,000,000-byte disk, the traffic
        // figure and the time taken from _run.Clock, so the check does not depend on the real
        // clock.
        Assert.Equal(
            new VirtualServerUsage(VirtualServerPowerState.Running, null, null, 7 * GiB, null, 50_000_000_000, 52_428_800_000, null, _run.Clock.GetUtcNow()),
            result.Value);
    }

    [Fact]
    public async Task Console_opens_an_https_address_on_a_running_server()
    {
        var result = await Plugin.ConsoleAsync(Server, Service(WebId), _ct);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal(Uri.UriSchemeHttps, new Uri(result.Value!.Url).Scheme);
    }

    /// <summary>
    /// The usage state is nullable, hence the VirtualServerPowerState? result.
    /// </summary>
    private async Task<VirtualServerPowerState?> StateOf(string id) =>
        (await Plugin.UsageAsync(Server, Service(id), _ct)).Value!.State;

    private async Task<PanelAccountStatus> StatusOf(string id) =>
        (await Plugin.ListServersAsync(Server, null, _ct)).Accounts.Single(account => account.Id == id).Status;
}

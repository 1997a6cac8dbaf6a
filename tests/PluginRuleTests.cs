/*
 * Tests that OvhcloudPlugin answers bad input with refusals, NotFound or AlreadyDone results
 * rather than acting on the account, and throws only for an unusable connection. Every test works
 * on a fresh PluginRun, whose plugin and server connection it reaches through the Plugin and
 * Server properties. After a job, the server count that TestConnectionAsync reports shows whether
 * the account gained a server.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;
using static Renrelia.Hostpanel.Plugins.Ovhcloud.Tests.PluginRun;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Tests;

/// <summary>The refusals and error paths of the jobs, through OvhcloudPlugin over the stand-in's account.</summary>
public sealed class PluginRuleTests
{
    /// <summary>
    /// An id that no server in the account has, so jobs on it find nothing, and as an image it
    /// names no usable image.
    /// </summary>
    private const string Gone = "cccccccc-0000-4000-8000-0000000000ff";
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test starts from its own
    /// run and no state carries over.
    /// </summary>
    private readonly PluginRun _run = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    private OvhcloudPlugin Plugin => _run.Plugin;
    private PanelServerConnection Server => _run.Server;

    [Fact]
    public async Task A_wrong_secret_is_forbidden_and_refused_as_access_denied()
    {
        // The secret is refused on every job: the connection test reports Forbidden and listing is
        // refused as AccessDenied instead of throwing.
        var wrong = Connection("wrongSecret");

        Assert.Equal(PanelConnectionOutcome.Forbidden, (await Plugin.TestConnectionAsync(wrong, _ct)).Outcome);
        Assert.Equal(PanelRefusalReason.AccessDenied, (await Plugin.ListServersAsync(wrong, null, _ct)).Reason);
    }

    [Fact]
    public async Task An_unusable_connection_is_not_reachable_and_fails_every_other_job()
    {
        // Turning off SSL makes the connection unusable: the connection test reports NotReachable,
        // but other jobs throw an OvhcloudApiException of kind Unexpected instead of returning a
        // result.
        var plain = Server with { UseSsl = false };

        Assert.Equal(PanelConnectionOutcome.NotReachable, (await Plugin.TestConnectionAsync(plain, _ct)).Outcome);
        var thrown = await Assert.ThrowsAsync<OvhcloudApiException>(() => Plugin.StartAsync(plain, Service(WebId), _ct));
        Assert.Equal(OvhcloudApiFailureKind.Unexpected, thrown.Kind);
    }

    [Fact]
    public async Task An_unknown_server_is_not_found_and_its_termination_already_done()
    {
        Assert.Equal(PanelActionResult.NotFound(), await Plugin.StartAsync(Server, Service(Gone), _ct));
        // The id "web-01" is not found either, so only an exact server id matches.
        Assert.Equal(PanelActionResult.NotFound(), await Plugin.StopAsync(Server, Service("web-01"), _ct));
        Assert.Equal(PanelOperationOutcome.NotFound, (await Plugin.UsageAsync(Server, Service(Gone), _ct)).Outcome);
        // Terminating something that is not there counts as already terminated rather than not
        // found, even for a service built with null as its second value.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.TerminateAsync(Server, Service(Gone), _ct));
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.TerminateAsync(Server, new PanelService("s1", null), _ct));
    }

    [Fact]
    public async Task A_suspended_server_is_refused_start_reboot_console_rebuild_and_change_plan()
    {
        // The suspend goes through the run's clock so that it has finished before the checks run.
        await _run.Clock.Settle(Plugin.SuspendAsync(Server, Service(WebId), _ct));
        var service = Service(WebId);

        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended), await Plugin.StartAsync(Server, service, _ct));
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended), await Plugin.RebootAsync(Server, service, _ct));
        // Each job names its own reason: console access reports AccountSuspended, rebuild and plan
        // change report InvalidState, and start and reboot report ServiceSuspended.
        Assert.Equal(PanelRefusalReason.AccountSuspended, (await Plugin.ConsoleAsync(Server, service, _ct)).Reason);
        Assert.Equal(PanelRefusalReason.InvalidState, (await Plugin.RebuildAsync(Server, new(service, Debian), _ct)).Reason);
        Assert.Equal(
            PanelActionResult.Refused(PanelRefusalReason.InvalidState),
            await Plugin.ChangePlanAsync(Server, new(service, new PanelPackage("b2-15")), _ct));
        Assert.Equal(VirtualServerPowerState.Suspended, (await Plugin.UsageAsync(Server, service, _ct)).Value!.State);
        // Suspending a second time has nothing to do, so it answers AlreadyDone.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.SuspendAsync(Server, service, _ct));
    }

    [Fact]
    public async Task A_server_already_in_the_asked_state_is_already_done_and_a_stopped_one_is_refused_reboot_and_console()
    {
        // The account's WebId server is already running and its DbId server is stopped and not
        // suspended, so each of these requests has nothing to change.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.StartAsync(Server, Service(WebId), _ct));
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.StopAsync(Server, Service(DbId), _ct));
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.UnsuspendAsync(Server, Service(DbId), _ct));
        // A stopped server can't be rebooted and has no console, so these two are refused rather
        // than answered AlreadyDone.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ActionNotAllowed), await Plugin.RebootAsync(Server, Service(DbId), _ct));
        Assert.Equal(PanelRefusalReason.NotPossible, (await Plugin.ConsoleAsync(Server, Service(DbId), _ct)).Reason);
    }

    [Fact]
    public async Task A_create_repeated_with_a_live_name_answers_the_first_server()
    {
        var first = await _run.Clock.Settle(Plugin.CreateAsync(Server, Creating("web-02", "b2-7"), "GRA11", _ct));

        // Repeating the create with a name that is still in use returns the first server instead
        // of ordering a second one.
        var again = await Plugin.CreateAsync(Server, Creating("web-02", "b2-7"), "GRA11", _ct);

        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
        Assert.Equal(first.Value, again.Value);
        // The count is one more than the two servers the run starts with, so only one server was
        // made.
        Assert.Equal(3, (await Plugin.TestConnectionAsync(Server, _ct)).Count);
    }

    /// <summary>
    /// Each row changes one value from a valid order: the uppercase name, the key with no key data
    /// and the lowercase region fail validation, and the other rows name plans or images that can't
    /// be ordered.
    /// </summary>
    [Theory]
    [InlineData("Web-02", "b2-7", Debian, "GRA11", Key, PanelRefusalReason.Validation)]
    [InlineData("web-02", "b2-7", Debian, "GRA11", "ssh-ed25519", PanelRefusalReason.Validation)]
    [InlineData("web-02", "b2-7", Debian, "gra11", Key, PanelRefusalReason.Validation)]
    [InlineData("web-02", "win-b2-7", Debian, "GRA11", Key, PanelRefusalReason.PackageUnavailable)]
    [InlineData("web-02", "c2-60", Debian, "GRA11", Key, PanelRefusalReason.CapacityUnavailable)]
    [InlineData("web-02", "r2-120", Debian, "GRA11", Key, PanelRefusalReason.CapacityUnavailable)]
    [InlineData("web-02", "b2-7", "bbbbbbbb-0000-4000-8000-000000000003", "GRA11", Key, PanelRefusalReason.ImageUnavailable)]
    [InlineData("web-02", "b2-7", "bbbbbbbb-0000-4000-8000-000000000011", "GRA11", Key, PanelRefusalReason.ImageUnavailable)]
    [InlineData("web-02", "b2-7", Gone, "GRA11", Key, PanelRefusalReason.ImageUnavailable)]
    public async Task Create_refuses_what_cannot_be_ordered_and_makes_no_server(
        string name, string plan, string image, string region, string key, PanelRefusalReason reason)
    {
        var result = await Plugin.CreateAsync(Server, Creating(name, plan, image) with { SshPublicKey = key }, region, _ct);

        Assert.Equal(reason, result.Reason);
        // The count stays at the starting two, so no refused order left a server behind.
        Assert.Equal(2, (await Plugin.TestConnectionAsync(Server, _ct)).Count);
    }

    [Theory]
    [InlineData("d2-2", PanelOperationOutcome.Refused, PanelRefusalReason.Validation)]
    [InlineData("b2-7", PanelOperationOutcome.AlreadyDone, null)]
    [InlineData("c2-60", PanelOperationOutcome.Refused, PanelRefusalReason.CapacityUnavailable)]
    [InlineData("win-b2-7", PanelOperationOutcome.Refused, PanelRefusalReason.PackageUnavailable)]
    public async Task ChangePlan_refuses_a_smaller_disk_and_a_flavor_it_cannot_order(
        string plan, PanelOperationOutcome outcome, PanelRefusalReason? reason)
    {
        var result = await Plugin.ChangePlanAsync(Server, new(Service(WebId), new PanelPackage(plan)), _ct);

        Assert.Equal(new PanelActionResult(outcome, reason), result);
    }

    [Theory]
    [InlineData("bbbbbbbb-0000-4000-8000-000000000011")]
    [InlineData(Gone)]
    public async Task Rebuild_refuses_an_image_outside_the_servers_region(string image)
    {
        var result = await Plugin.RebuildAsync(Server, new VirtualServerRebuildContext(Service(WebId), image), _ct);

        Assert.Equal(PanelRefusalReason.ImageUnavailable, result.Reason);
    }

    [Fact]
    public async Task Catalogs_refuse_an_unknown_region_and_listing_ends_at_a_cursor()
    {
        // Region lookups are case sensitive: "gra11" is refused although "GRA11" works elsewhere,
        // and an empty region is refused as well.
        Assert.Equal(PanelRefusalReason.NotPossible, (await Plugin.ListPlansAsync(Server, "gra11", _ct)).Reason);
        Assert.Equal(PanelRefusalReason.NotPossible, (await Plugin.ListImagesAsync(Server, "", _ct)).Reason);
        // The "next" cursor points past the last page, so the listing comes back empty rather than
        // refused.
        Assert.Empty((await Plugin.ListServersAsync(Server, "next", _ct)).Accounts);
    }
}

// The panel's part and no more: reads one command a line from standard input, calls OvhcloudPlugin
// over the OVHcloud API stand-in, and prints each result on one line. The README lists the commands.
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;
using OvhcloudApi;
using Renrelia.Hostpanel.Plugins.Ovhcloud;

// Logs go to standard error, so standard output holds only the results.
using var loggers = LoggerFactory.Create(logging => logging
    .AddSimpleConsole(format => format.SingleLine = true)
    .AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
// The handler reads its account from ovhcloud-account.json beside the built program, so every run
// starts from that file's instances and no request leaves the process.
using var http = new HttpClient(new OvhcloudApiStandIn(Path.Combine(AppContext.BaseDirectory, "ovhcloud-account.json")));
// The store lives in memory, so marks the plugin saves, such as a suspension, last only until the
// program exits.
var plugin = new OvhcloudPlugin(http, new InMemoryPluginStore(), loggers.CreateLogger<OvhcloudPlugin>(), TimeProvider.System);
var ct = CancellationToken.None;
// Stays null until a connect line is read; before that, every other non-blank command reaches the
// throw below and prints "connect first".
PanelServerConnection? server = null;

while (Console.ReadLine() is { } line)
{
    // Runs of spaces give no empty words, so "start   ID" still matches the two-word pattern.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        // Takes exactly six words and always asks for https on the default port, the only form the
        // tests show TryCreate accepting. A later connect simply replaces the earlier one.
        if (words is ["connect", var host, var key, var secret, var consumer, var project])
        {
            server = new PanelServerConnection(host, UseSsl: true, Port: null, key, secret, consumer, project);
            Console.WriteLine($"connection set to {host}, project {project}");
            continue;
        }

        // A blank line is skipped before the connection check, so it prints nothing even before
        // connect.
        if (words.Length == 0)
        {
            continue;
        }

        // The throw lands in the catch below, which prints the message and moves on to the next
        // line.
        var connection = server ?? throw new InvalidOperationException("connect first");
        // A service's provisioning ref is the REF given, and its service id too.
        PanelService Service(string reference) => new(reference, reference);
        // Each pattern needs its exact word count, so an extra word falls through to "unknown
        // command". Create needs at least six words: the second split, limited to six pieces,
        // keeps everything after the region as one piece, so "create web-02 b2-7 IMG GRA11
        // ssh-ed25519 AAAA my laptop" hands the plugin the key "ssh-ed25519 AAAA my laptop" with
        // its inner spaces.
        object result = words switch
        {
            ["test"] => await plugin.TestConnectionAsync(connection, ct),
            ["servers"] => await plugin.ListServersAsync(connection, null, ct),
            ["servers", var cursor] => await plugin.ListServersAsync(connection, cursor, ct),
            ["plans", var region] => await plugin.ListPlansAsync(connection, region, ct),
            ["images", var region] => await plugin.ListImagesAsync(connection, region, ct),
            ["create", var name, var plan, var image, var region, _, ..] => await plugin.CreateAsync(
                connection,
                new VirtualServerCreateContext(new PanelService(name, null), name, new PanelPackage(plan), image,
                    line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries)[5].Trim()),
                region,
                ct),
            ["terminate", var reference] => await plugin.TerminateAsync(connection, Service(reference), ct),
            ["start", var reference] => await plugin.StartAsync(connection, Service(reference), ct),
            ["stop", var reference] => await plugin.StopAsync(connection, Service(reference), ct),
            ["reboot", var reference] => await plugin.RebootAsync(connection, Service(reference), ct),
            ["suspend", var reference] => await plugin.SuspendAsync(connection, Service(reference), ct),
            ["unsuspend", var reference] => await plugin.UnsuspendAsync(connection, Service(reference), ct),
            ["usage", var reference] => await plugin.UsageAsync(connection, Service(reference), ct),
            ["console", var reference] => await plugin.ConsoleAsync(connection, Service(reference), ct),
            ["password", var reference] => await plugin.ResetRootPasswordAsync(
                connection, new PanelChangePasswordContext(Service(reference)), ct),
            ["rebuild", var reference, var image] => await plugin.RebuildAsync(
                connection, new VirtualServerRebuildContext(Service(reference), image), ct),
            ["changeplan", var reference, var plan] => await plugin.ChangePlanAsync(
                connection, new PanelChangePackageContext(Service(reference), new PanelPackage(plan)), ct),
            _ => $"unknown command: {line}",
        };
        // Whatever the job returned is written with its ToString on a line of its own.
        Console.WriteLine(result);
    }
    catch (Exception exception)
    {
        // Failures also go to standard output, as the message and the exception type's name, so a
        // script reading the results gets one line per command either way.
        Console.WriteLine($"{exception.Message} ({exception.GetType().Name})");
    }
}

// Stand-in for the Hostpanel panel's plugin SDK, which no registry serves: the provisioning types the plugin uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The server connection saved in the panel, handed to every plugin call.</summary>
public sealed record PanelServerConnection(
    string Hostname,
    bool UseSsl,
    int? Port,
    string? Username,
    string? AccessHash,
    string? ApiToken,
    string? AccountId);

/// <summary>A service the panel sold, and the reference the plugin stored for it.</summary>
public sealed record PanelService(string ServiceId, string? ProvisioningRef);

/// <summary>A package (plan) the panel sells.</summary>
public sealed record PanelPackage(string Name);

/// <summary>A request to move a service to another package.</summary>
public sealed record PanelChangePackageContext(PanelService Service, PanelPackage Package);

/// <summary>A request to change a service's root password.</summary>
public sealed record PanelChangePasswordContext(PanelService Service);

/// <summary>The answer to an operation that carries no value.</summary>
public sealed record PanelActionResult(PanelOperationOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelOperationOutcome.Done);

    public static PanelActionResult AlreadyDone() => new(PanelOperationOutcome.AlreadyDone);

    public static PanelActionResult NotFound() => new(PanelOperationOutcome.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, reason);
}

/// <summary>One page of the accounts a server holds, or the refusal to list them.</summary>
public sealed record PanelAccountListResult(
    IReadOnlyList<PanelAccount> Accounts,
    string? NextCursor,
    PanelRefusalReason? Reason)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new([], null, reason);

    /// <summary>Prints the accounts themselves rather than the list's type.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Accounts = [").AppendJoin(", ", Accounts).Append("], NextCursor = ").Append(NextCursor)
            .Append(", Reason = ").Append(Reason);
        return true;
    }
}

/// <summary>One account a server holds.</summary>
public sealed record PanelAccount(string Id, string Name, PanelAccountStatus Status, string? PlanName)
{
    public string? IpAddress { get; init; }
}

/// <summary>The answer to a connection test.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome, string? Version, int Count)
{
    public static PanelConnectionTestResult Connected(string? version, int count) =>
        new(PanelConnectionOutcome.Connected, version, count);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, 0);
}

/*
 * Pins down the plugin's pure rules with table-driven xUnit tests, each row giving an input and
 * the answer expected: how an error reply is classified, which names, regions, SSH keys and
 * service refs are accepted, how the cloud-config is built, which public address is picked, how a
 * status word reads, and which connections yield an endpoint. Nothing here sends a request;
 * PluginRun only supplies a valid key and connection.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Tests;

/// <summary>The rules the jobs rest on: reading failures, names, regions, keys, refs, addresses, statuses, endpoints.</summary>
public sealed class DomainRuleTests
{
    /// <summary>
    /// A failure is named only when status and error class agree: 404 with Client::NotFound gives
    /// NotFound, but either half alone gives null. Access is denied on 403 with Client::Forbidden
    /// or on 401 with the INVALID_CREDENTIAL code, while empty strings name nothing.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "Client::NotFound", null, OvhcloudFailure.NotFound)]
    [InlineData(HttpStatusCode.NotFound, "Client::BadRequest", null, null)]
    [InlineData(HttpStatusCode.BadRequest, "Client::NotFound", null, null)]
    [InlineData(HttpStatusCode.Forbidden, "Client::Forbidden", null, OvhcloudFailure.AccessDenied)]
    [InlineData(HttpStatusCode.Unauthorized, null, "INVALID_CREDENTIAL", OvhcloudFailure.AccessDenied)]
    [InlineData(HttpStatusCode.Forbidden, "", "", null)]
    public void Classify_names_a_failure_only_from_a_platform_fault(
        HttpStatusCode status, string? errorClass, string? errorCode, OvhcloudFailure? expected)
    {
        Assert.Equal(expected, OvhcloudErrors.Classify(status, new OvhcloudErrorShape(errorClass, errorCode)));
    }

    [Fact]
    public void Classify_names_nothing_for_a_body_that_is_not_a_fault()
    {
        // A null shape stands for a body that is not an error reply, and then even a 403 names no
        // failure.
        Assert.Null(OvhcloudErrors.Classify(HttpStatusCode.Forbidden, null));
    }

    /// <summary>
    /// 429 and 500 have kinds of their own; 499, a client status with no meaning of its own here,
    /// falls to Unexpected.
    /// </summary>
    [Theory]
    [InlineData(429, OvhcloudApiFailureKind.RateLimited)]
    [InlineData(500, OvhcloudApiFailureKind.ServerError)]
    [InlineData(499, OvhcloudApiFailureKind.Unexpected)]
    public void KindOf_sorts_a_status(int status, OvhcloudApiFailureKind expected)
    {
        Assert.Equal(expected, OvhcloudErrors.KindOf((HttpStatusCode)status));
    }

    /// <summary>
    /// One letter is enough; upper case, underscores and a hyphen at either end are refused, and
    /// null or empty never passes.
    /// </summary>
    [Theory]
    [InlineData("web-01", true)]
    [InlineData("a", true)]
    [InlineData(null, false)]
    [InlineData("", false)]
    [InlineData("-web", false)]
    [InlineData("web-", false)]
    [InlineData("Web-01", false)]
    [InlineData("web_01", false)]
    public void Names_hold_lowercase_letters_digits_and_inner_hyphens(string? name, bool valid)
    {
        Assert.Equal(valid, OvhcloudNames.IsValid(name));
    }

    /// <summary>
    /// The bound lies between these two rows: 63 letters pass, 64 fail.
    /// </summary>
    [Theory]
    [InlineData(63, true)]
    [InlineData(64, false)]
    public void Names_are_at_most_63_characters(int length, bool valid)
    {
        Assert.Equal(valid, OvhcloudNames.IsValid(new string('a', length)));
    }

    /// <summary>
    /// Lower case or a space anywhere fails, and so do one character and 33 characters, so the
    /// accepted lengths lie within 2 to 32, with AB-1 and GRA11 inside them.
    /// </summary>
    [Theory]
    [InlineData("GRA11", true)]
    [InlineData("AB-1", true)]
    [InlineData("G", false)]
    [InlineData("gra11", false)]
    [InlineData("GRA 11", false)]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZABCDEFG", false)]
    public void Regions_start_with_an_uppercase_letter_and_hold_no_lowercase(string region, bool valid)
    {
        Assert.Equal(valid, OvhcloudRegions.IsValid(region));
    }

    /// <summary>
    /// A key is one allowed type, a single space, a Base64 blob, then an optional comment that may
    /// hold spaces. The apostrophe and newline rows matter because ForKey below puts the key inside
    /// single quotes on one YAML line: an apostrophe would end the quote, and a newline would start
    /// a new cloud-config entry such as runcmd.
    /// </summary>
    [Theory]
    [InlineData(PluginRun.Key, true)]
    [InlineData("ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIG3mYbqUDV0eB7XYv1M1X8hZ3Kq9o3mX2pJ4z1Q5dR8W two words", true)]
    [InlineData("ssh-dss AAAAC3NzaC1lZDI1NTE5AAAAIG3mYbqUDV0eB7XYv1M1X8hZ3Kq9o3mX2pJ4z1Q5dR8W", false)]
    [InlineData("ssh-ed25519  AAAAC3NzaC1lZDI1NTE5AAAAIG3mYbqUDV0eB7XYv1M1X8hZ3Kq9o3mX2pJ4z1Q5dR8W", false)]
    [InlineData("ssh-ed25519 not*base64", false)]
    [InlineData("ssh-ed25519", false)]
    [InlineData("ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIG3mYbqUDV0eB7XYv1M1X8hZ3Kq9o3mX2pJ4z1Q5dR8W it's", false)]
    [InlineData("ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIG3mYbqUDV0eB7XYv1M1X8hZ3Kq9o3mX2pJ4z1Q5dR8W a\nruncmd: x", false)]
    public void SshKeys_are_one_known_type_a_base64_blob_and_a_safe_comment(string key, bool valid)
    {
        Assert.Equal(valid, OvhcloudSshKeys.IsValid(key));
    }

    [Fact]
    public void UserData_installs_the_key_in_a_cloud_config()
    {
        Assert.Equal($"#cloud-config\nssh_authorized_keys:\n  - '{PluginRun.Key}'\n", OvhcloudUserData.ForKey(PluginRun.Key));
    }

    [Fact]
    public void UserData_refuses_a_key_that_would_break_the_cloud_config()
    {
        // ForKey checks the key itself and throws ArgumentException instead of writing a
        // cloud-config that carries the extra line.
        Assert.Throws<ArgumentException>(() => OvhcloudUserData.ForKey("ssh-ed25519 AAAA'\nruncmd: x"));
    }

    /// <summary>
    /// Only the bare hyphenated form parses, and it comes back in lower case, so ...00A becomes
    /// ...00a; braces or null fail and leave id null.
    /// </summary>
    [Theory]
    [InlineData("cccccccc-0000-4000-8000-000000000001", "cccccccc-0000-4000-8000-000000000001")]
    [InlineData("CCCCCCCC-0000-4000-8000-00000000000A", "cccccccc-0000-4000-8000-00000000000a")]
    [InlineData("{cccccccc-0000-4000-8000-000000000001}", null)]
    [InlineData(null, null)]
    public void References_read_only_a_hyphenated_uuid(string? reference, string? expected)
    {
        Assert.Equal(expected is not null, OvhcloudReferences.TryParse(reference, out var id));
        Assert.Equal(expected, id);
    }

    [Theory]
    [InlineData(OvhcloudAddresses.Version4, "192.0.2.10")]
    [InlineData(OvhcloudAddresses.Version6, "2001:db8::10")]
    public void PickPublic_takes_the_first_public_address_of_the_family(long version, string expected)
    {
        (string?, string?, long)[] entries =
        [
            ("198.51.100.1", "private", 4),
            ("not an address", "public", 4),
            ("2001:db8::99", "public", 4),
            ("192.0.2.99", "Public", 4),
            (null, "public", 6),
            ("192.0.2.10", "public", 4),
            ("2001:DB8::10", "public", 6),
            ("192.0.2.11", "public", 4),
        ];

        Assert.Equal(expected, OvhcloudAddresses.PickPublic(entries, version));
    }

    [Fact]
    public void PickPublic_gives_nothing_without_a_public_entry()
    {
        // With no public entry of the family the answer is null, not an empty string.
        Assert.Null(OvhcloudAddresses.PickPublic([("198.51.100.1", "private", 4)], OvhcloudAddresses.Version4));
    }

    /// <summary>
    /// Words match by case: lower-case active is not ACTIVE and, like ERROR, reads as Blocked.
    /// </summary>
    [Theory]
    [InlineData("ACTIVE", OvhcloudInstanceStatus.Running)]
    [InlineData("SHUTOFF", OvhcloudInstanceStatus.Stopped)]
    [InlineData("STOPPED", OvhcloudInstanceStatus.Stopped)]
    [InlineData("DELETING", OvhcloudInstanceStatus.Changing)]
    [InlineData("DELETED", OvhcloudInstanceStatus.Deleted)]
    [InlineData("ERROR", OvhcloudInstanceStatus.Blocked)]
    [InlineData("active", OvhcloudInstanceStatus.Blocked)]
    public void Statuses_read_as_the_account_facing_state(string word, OvhcloudInstanceStatus expected)
    {
        Assert.Equal(expected, OvhcloudInstanceStatuses.Parse(word));
    }

    /// <summary>
    /// Only the two OVHcloud API hosts in these rows pass, in any case and lower-cased in the base
    /// address; https is required, and port 443 is accepted only because it is the https default.
    /// An application key that is empty or holds a space, a project id with a hyphen, or no project
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("eu.api.ovh.com", true, null, "key", "project1", "https://eu.api.ovh.com/")]
    [InlineData("CA.API.OVH.COM", true, 443, "key", "project1", "https://ca.api.ovh.com/")]
    [InlineData("api.example.com", true, null, "key", "project1", null)]
    [InlineData("eu.api.ovh.com", false, null, "key", "project1", null)]
    [InlineData("eu.api.ovh.com", true, 8443, "key", "project1", null)]
    [InlineData("eu.api.ovh.com", true, null, "a key", "project1", null)]
    [InlineData("eu.api.ovh.com", true, null, "", "project1", null)]
    [InlineData("eu.api.ovh.com", true, null, "key", "project-1", null)]
    [InlineData("eu.api.ovh.com", true, null, "key", null, null)]
    public void TryCreate_takes_only_a_known_host_over_https_with_well_formed_keys(
        string host, bool useSsl, int? port, string applicationKey, string? project, string? expected)
    {
        var endpoint = OvhcloudEndpoint.TryCreate(new PanelServerConnection(host, useSsl, port, applicationKey, "secret", "consumer", project));

        Assert.Equal(expected, endpoint?.BaseAddress.AbsoluteUri);
    }

    [Fact]
    public void Resolve_puts_the_path_under_the_version_and_escapes_the_query_in_order()
    {
        // PluginRun.Connection gives a connection TryCreate accepts, which the null-forgiving !
        // relies on.
        var endpoint = OvhcloudEndpoint.TryCreate(PluginRun.Connection("secret"))!;

        // The path gains the 1.0 prefix and the query keeps the given order, with the space sent
        // as %20 and the & and = inside a value escaped as %26 and %3D, so they cannot split the
        // pair.
        var address = endpoint.Resolve("cloud/project/p1/image", [new("osType", "linux"), new("a b", "x&y=z")]);

        Assert.Equal("https://eu.api.ovh.com/1.0/cloud/project/p1/image?osType=linux&a%20b=x%26y%3Dz", address.AbsoluteUri);
    }
}

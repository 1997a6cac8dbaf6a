using System;
using System.Collections.Generic;
using System.Linq;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;

/// <summary>A validated OVHcloud connection, built once from a saved server.</summary>
/// <remarks>
/// The panel hands every provisioning call the raw <see cref="PanelServerConnection"/> and lets
/// the plugin pick what it needs from it; this is that pick, done in one place so an incomplete
/// connection is refused before a single request leaves the process.
/// </remarks>
public sealed class OvhcloudEndpoint
{
    private const string ArgumentSeparator = "&";
    private const string ValueSeparator = "=";

    /// <summary>Bounds the length of the project id.</summary>
    private const int MaxProjectIdLength = 64;

    /// <summary>Bounds the length of every credential.</summary>
    private const int MaxCredentialLength = 256;

    private OvhcloudEndpoint(
        string host,
        string applicationKey,
        string applicationSecret,
        string consumerKey,
        string projectId)
    {
        BaseAddress = new UriBuilder(Uri.UriSchemeHttps, host, OvhcloudApiHosts.Port).Uri;
        ApplicationKey = applicationKey;
        ApplicationSecret = applicationSecret;
        ConsumerKey = consumerKey;
        ProjectId = projectId;
    }

    /// <summary>
    /// Gets the API root a request path is resolved against — always https on the port OVHcloud
    /// signs.
    /// </summary>
    public Uri BaseAddress { get; }

    /// <summary>Gets the application key (ak) the panel sends in the X-Ovh-Application header.</summary>
    public string ApplicationKey { get; }

    /// <summary>Gets the scope every cloud path is rooted at.</summary>
    public string ProjectId { get; }

    /// <summary>Gets the application secret (as) the request signature is keyed with.</summary>
    internal string ApplicationSecret { get; }

    /// <summary>Gets the consumer key (ck) the panel sends in the X-Ovh-Consumer header.</summary>
    internal string ConsumerKey { get; }

    /// <summary>
    /// Builds an endpoint from a saved connection, failing unless the host is a known regional one,
    /// the credentials are well-formed, and HTTPS is configured (OVHcloud signs only over it).
    /// </summary>
    /// <param name="server">The server configuration saved in the panel.</param>
    /// <returns>A validated endpoint, or <see langword="null"/> when the connection is unusable.</returns>
    public static OvhcloudEndpoint? TryCreate(PanelServerConnection server)
    {
        // Find returns the listed spelling, so a hostname saved in another case still yields the
        // canonical host.
        string? host = OvhcloudApiHosts.Find(server.Hostname);
        // A null port counts as the default; any port other than 443 is refused, since BaseAddress
        // is always built on 443.
        if (host is null || !server.UseSsl || server.Port is not (null or OvhcloudApiHosts.Port))
        {
            return null;
        }

        // Username holds the application key, AccessHash the secret, ApiToken the consumer key and
        // AccountId the project; any failing check returns null instead of throwing.
        return IsCredential(server.Username) && IsCredential(server.AccessHash)
                && IsCredential(server.ApiToken) && IsProjectId(server.AccountId)
            ? new OvhcloudEndpoint(host, server.Username, server.AccessHash, server.ApiToken, server.AccountId)
            : null;
    }

    /// <summary>Resolves a service path (relative to the project) against the API root, query included.</summary>
    /// <param name="path">The service path, already escaped by <see cref="OvhcloudPaths"/>.</param>
    /// <param name="query">The query pairs to append, preserving their order.</param>
    /// <returns>The absolute request URI.</returns>
    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Key and value are escaped separately and joined in the given order, e.g. ("a b", "x&y")
        // becomes "a%20b=x%26y"; an empty query gives an empty string.
        string encoded = string.Join(ArgumentSeparator, query
            .Select(pair => Uri.EscapeDataString(pair.Key) + ValueSeparator + Uri.EscapeDataString(pair.Value)));
        return new UriBuilder(BaseAddress) { Path = "/" + OvhcloudApiHosts.Version + "/" + path, Query = encoded }.Uri;
    }

    /// <summary>Renders the endpoint without the secrets, so it is safe to log.</summary>
    /// <returns>A log-safe rendering of the endpoint.</returns>
    public override string ToString() => $"OvhcloudEndpoint {{ BaseAddress = {BaseAddress}, ProjectId = {ProjectId}, ApplicationSecret = ***, ConsumerKey = *** }}";

    /// <summary>
    /// Null, empty, over 256 characters, or containing any whitespace or control character is
    /// rejected; such characters have no place in a header value.
    /// </summary>
    private static bool IsCredential([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= MaxCredentialLength
        && !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));

    /// <summary>
    /// ASCII letters and digits only, because OvhcloudPaths puts the project id into paths
    /// unescaped.
    /// </summary>
    private static bool IsProjectId([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= MaxProjectIdLength
        && value.All(char.IsAsciiLetterOrDigit);
}

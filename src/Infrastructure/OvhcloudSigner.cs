using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;

/// <summary>
/// The rule the platform admits a signed request by: the application secret, the consumer key,
/// the verb in capitals, the address and the body, the unix time, all joined with <c>+</c> in
/// that order, hashed and prefixed with <c>$1$</c>.
/// </summary>
internal static class OvhcloudSigner
{
    private const string Prefix = "$1$";
    private const char Separator = '+';

    public static string Sign(
        string applicationSecret,
        string consumerKey,
        HttpMethod method,
        string address,
        string body,
        long timestamp
    )
    {
        // Fields are joined in a fixed order, and an empty body still keeps its slot. For example,
        // secret "s", consumer "c", GET, address "a", no body and time 42 give "s+c+GET+a++42".
        var target = new StringBuilder()
            .Append(applicationSecret).Append(Separator)
            .Append(consumerKey).Append(Separator)
            .Append(method.Method.ToUpperInvariant()).Append(Separator)
            .Append(address).Append(Separator)
            .Append(body).Append(Separator)
            .Append(timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToString();

        var digest = SHA1.HashData(Encoding.UTF8.GetBytes(target));

        // The SHA-1 digest is 20 bytes, so the result is "$1$" followed by 40 lower-case hex
        // characters.
        return Prefix + Convert.ToHexString(digest).ToLowerInvariant();
    }
}

using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// What the API can say about why a call failed, beyond the status code
/// and the message.
/// </summary>
/// <param name="Class">
/// The fault class the API puts on the wire, for example
/// "Client::NotFound", or null when the body carried none.
/// </param>
/// <param name="ErrorCode">
/// The API's own error code, or null when the body carried none.
/// </param>
/// <remarks>
/// The message is whatever the API writes for the reader in its own
/// tongue. The class and the code are the stable words the API reasons
/// with, and classification acts on these fields.
/// Tolerant of absence: either field missing reads as null.
/// </remarks>
public sealed record OvhcloudErrorShape(
    [property: JsonPropertyName("class")] string? Class,
    [property: JsonPropertyName("errorCode")] string? ErrorCode)
{
    /// <summary>
    /// Whether the body named the class of a failure the API itself
    /// reports rather than one a proxy tells its caller from outside.
    /// </summary>
    /// <remarks>
    /// Only a parsed fault carries a class or an error code, so the
    /// absence of both is the test: a body from anything else, however
    /// it is worded, names no cause this code can stand behind.
    /// </remarks>
    [JsonIgnore]
    public bool IsPlatformError
        => !string.IsNullOrEmpty(Class) || !string.IsNullOrEmpty(ErrorCode);
}

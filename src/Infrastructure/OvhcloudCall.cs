using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;

/// <summary>One call to the platform, before any signature or serialization: the verb, the
/// operation name the logs refer to it by, the path below the endpoint, the query, an optional
/// JSON body, and whether the call is signed at all (reading the platform clock is not).</summary>
internal sealed record OvhcloudCall(
    HttpMethod Method,
    string Operation,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    string? Body,
    bool Signed = true
)
{
    public static OvhcloudCall Get(string operation, string path, IReadOnlyList<KeyValuePair<string, string>> query) =>
        new(HttpMethod.Get, operation, path, query, null);

    public static OvhcloudCall Get(string operation, string path) =>
        new(HttpMethod.Get, operation, path, [], null);

    public static OvhcloudCall Post(string operation, string path) =>
        new(HttpMethod.Post, operation, path, [], null);

    /// <summary>
    /// The body is serialized once, here. The sender both sends and signs this same text, so the
    /// signature covers exactly the bytes that go out.
    /// </summary>
    public static OvhcloudCall Post<TBody>(string operation, string path, TBody body)
        where TBody : class =>
        new(HttpMethod.Post, operation, path, [], JsonSerializer.Serialize(body, OvhcloudJson.Options));

    public static OvhcloudCall Delete(string operation, string path) =>
        new(HttpMethod.Delete, operation, path, [], null);
}

/// <summary>Shared serializer settings: the defaults, kept in one place.</summary>
internal static class OvhcloudJson
{
    /// <summary>
    /// Every request body, every answer and every error body goes through this one instance, so
    /// they are all written and read with the same settings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new();
}

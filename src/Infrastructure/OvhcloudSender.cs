using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;

/// <summary>
/// The one way the plugin reaches the platform: it resolves one call against the endpoint,
/// signs the signed ones, turns transport trouble into the plugin's own errors, refuses an
/// answer outside the 2xx range, and leaves the decoding to its caller, because only the caller
/// knows the shape of the wire it asked for. The body arrives bounded, checked against the host
/// it came from, and cancellable through the capability either way.
/// </summary>
internal sealed class OvhcloudSender(
    HttpClient http,
    OvhcloudEndpoint endpoint,
    ILogger logger,
    OvhcloudLimits limits,
    TimeProvider time
)
{
    private const string JsonMediaType = "application/json";

    private readonly HttpClient _client = http;
    private readonly PluginHttp _http = new(time);
    private readonly OvhcloudEndpoint _endpoint = endpoint;
    private readonly ILogger _logger = logger;
    private readonly OvhcloudLimits _limits = limits;
    private readonly TimeProvider _time = time;

    /// <summary>
    /// Null until the first signed call reads the platform clock. Once set, it is kept for the
    /// lifetime of the sender.
    /// </summary>
    private long? _clockOffsetSeconds;

    /// <summary>Whether the platform refused the call, and how.</summary>
    public async Task<OvhcloudResult> SendAsync(OvhcloudCall call, CancellationToken ct)
    {
        var exchange = await ExchangeAsync(call, ct);

        // The body of an accepted answer is dropped; only the verdict is kept.
        return exchange.Failure is { } refusal ? OvhcloudResult.Fail(refusal) : OvhcloudResult.Accept();
    }

    /// <summary>The same call decoded on the named wire DTO, or the reason it failed; refused as
    /// a platform problem when the answer cannot be the DTO the contract promises.</summary>
    public async Task<OvhcloudResult<TWire>> SendAsync<TWire>(OvhcloudCall call, CancellationToken ct)
        where TWire : class
    {
        var exchange = await ExchangeAsync(call, ct);

        return exchange.Failure is { } refusal
            ? OvhcloudResult<TWire>.Fail(refusal)
            : OvhcloudResult<TWire>.Accept(Read<TWire>(call, exchange.Value));
    }

    /// <summary>The error shape out of an answer's body, or none when the body is not one.</summary>
    private static OvhcloudErrorShape? ReadError(string text)
    {
        try
        {
            var error = JsonSerializer.Deserialize<OvhcloudErrorWire>(text, OvhcloudJson.Options);

            // A body that is the JSON literal null yields no error shape.
            return error is null ? null : new OvhcloudErrorShape(error.Class, error.ErrorCode);
        }
        catch (JsonException)
        {
            // An empty or non-JSON body yields no error shape, so OvhcloudErrors.Classify sees
            // only the status.
            return null;
        }
    }

    /// <summary>The body decoded on the named DTO; a platform problem when it is not that shape,
    /// because then the supplier broke its own contract.</summary>
    private static TWire Read<TWire>(OvhcloudCall call, OvhcloudReply reply)
        where TWire : class
    {
        try
        {
            // The JSON literal null deserializes to null and is treated as an empty answer.
            return JsonSerializer.Deserialize<TWire>(reply.Text, OvhcloudJson.Options)
                ?? throw new OvhcloudApiException(OvhcloudApiFailureKind.Unexpected, call.Operation, reply.Status, "the answer is empty");
        }
        catch (JsonException)
        {
            throw new OvhcloudApiException(OvhcloudApiFailureKind.Unexpected, call.Operation, reply.Status, "the answer is not the expected JSON");
        }
    }

    /// <summary>The fault the capability named, as the plugin's own error: an answer that is too
    /// large or from the wrong host is a platform problem, a missed deadline and an unreachable
    /// platform keep their own kinds.</summary>
    private static OvhcloudApiException Translate(OvhcloudCall call, HttpStatusCode? status, PluginHttpException exception) =>
        exception.Fault switch
        {
            PluginHttpFault.TooLarge => Refuse(call, status, "the answer is larger than the plugin reads"),
            PluginHttpFault.Mismatch => Refuse(call, status, "the answer did not come from the platform's address"),
            PluginHttpFault.TimedOut => new(OvhcloudApiFailureKind.TimedOut, call.Operation, "the platform did not answer within the deadline"),
            PluginHttpFault.Unreachable => new(OvhcloudApiFailureKind.Unreachable, call.Operation, "the platform could not be reached"),
            _ => throw new InvalidOperationException("Unknown HTTP fault."),
        };

    private static OvhcloudApiException Refuse(OvhcloudCall call, HttpStatusCode? status, string problem) =>
        status is { } known ? new(OvhcloudApiFailureKind.Unexpected, call.Operation, known, problem) : new(OvhcloudApiFailureKind.Unexpected, call.Operation, problem);

    /// <summary>The offset of the platform clock from the local one, in seconds, read once and
    /// kept for every later signed call.</summary>
    private async Task<long> ClockOffsetAsync(CancellationToken ct)
    {
        if (_clockOffsetSeconds is { } known)
        {
            return known;
        }

        // This call must stay unsigned. Signing it would need the offset it is reading, and
        // ExchangeAsync would call back into this method without end.
        var call = new OvhcloudCall(HttpMethod.Get, "read time", OvhcloudPaths.Time, [], null, false);
        var exchange = await ExchangeAsync(call, ct);

        // NumberStyles.None admits only digits, so the text is trimmed first. On failure nothing
        // is cached, and the next signed call tries the clock again.
        if (exchange.Failure is not null || !long.TryParse(exchange.Value.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var platform))
        {
            throw new OvhcloudApiException(OvhcloudApiFailureKind.Unexpected, call.Operation, "the clock of the platform could not be read");
        }

        // Platform 1000 and local 990 give an offset of 10. A signed call made at local time 1500
        // then carries 1510.
        var offset = platform - _time.GetUtcNow().ToUnixTimeSeconds();
        _clockOffsetSeconds = offset;

        return offset;
    }

    /// <summary>A redirect is refused outright, and a host the answer did not come from is a
    /// platform problem: the plugin trusts no Location it was handed.</summary>
    private void RequireApiAnswer(OvhcloudCall call, HttpResponseMessage response)
    {
        // This runs before the body is read, so no redirect body is ever read.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new OvhcloudApiException(OvhcloudApiFailureKind.Unexpected, call.Operation, response.StatusCode, "the platform answered with a redirect");
        }

        PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
    }

    /// <summary>One exchange with the platform, classified: its answer in the 2xx range (with its
    /// body as the platform sent it) when the instance cooperates, and the refusal when it does
    /// not. A platform that goes wrong is raised as such; so is one the answer of which cannot be
    /// read inside the frame the capability admits.</summary>
    private async Task<OvhcloudResult<OvhcloudReply>> ExchangeAsync(OvhcloudCall call, CancellationToken ct)
    {
        // Unsigned calls skip the clock read, which is what lets ClockOffsetAsync use this method
        // for its own read.
        var clockOffsetSeconds = call.Signed ? await ClockOffsetAsync(ct) : 0L;
        using var message = BuildMessage(call, clockOffsetSeconds);

        HttpResponseMessage response;

        try
        {
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct);
        }
        // Transport trouble: the faults are the capability's names, translated into the plugin's own.
        catch (PluginHttpException exception)
        {
            // No answer arrived yet, so the error carries no status.
            throw Translate(call, null, exception);
        }

        using (response)
        {
            try
            {
                RequireApiAnswer(call, response);

                var body = await _http.ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct);

                // The body is decoded as UTF-8 before the response is disposed. Classify gets only
                // the text and the status.
                return Classify(call, response, Encoding.UTF8.GetString(body));
            }
            catch (PluginHttpException exception)
            {
                // Here the answer exists, so the error keeps its status.
                throw Translate(call, response.StatusCode, exception);
            }
        }
    }

    /// <summary>An answer in the 2xx range goes to the caller as is; a refusal goes back when the
    /// platform named a consequence the panel understands, and is raised as a platform problem
    /// otherwise, because then the panel sees a platform that broke its own contract rather than
    /// a customer who asked something wrong.</summary>
    private OvhcloudResult<OvhcloudReply> Classify(OvhcloudCall call, HttpResponseMessage response, string text)
    {
        if (response.IsSuccessStatusCode)
        {
            return OvhcloudResult<OvhcloudReply>.Accept(new OvhcloudReply(response.StatusCode, text));
        }

        // A null classification means the platform named nothing the panel acts on, and the code
        // falls through to the throw below.
        if (OvhcloudErrors.Classify(response.StatusCode, ReadError(text)) is { } refusal)
        {
            _logger.LogWarning("OVHcloud {Operation} was refused (HTTP {Status}).", call.Operation, (int)response.StatusCode);

            return OvhcloudResult<OvhcloudReply>.Fail(refusal);
        }

        throw new OvhcloudApiException(
            OvhcloudErrors.KindOf(response.StatusCode),
            call.Operation,
            response.StatusCode,
            "unexpected answer");
    }

    private HttpRequestMessage BuildMessage(OvhcloudCall call, long clockOffsetSeconds)
    {
        var uri = _endpoint.Resolve(call.Path, call.Query);
        var message = new HttpRequestMessage(call.Method, uri);

        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        // The exact text the signature is computed over: a call without a body signs the empty text.
        var body = call.Body ?? string.Empty;

        if (call.Body is not null)
        {
            message.Content = new StringContent(call.Body, Encoding.UTF8, JsonMediaType);
        }

        // An unsigned exchange carries no key and no signature.
        if (call.Signed)
        {
            // The timestamp is the local time moved by the platform offset and is taken per
            // message, so it matches the header sent with it.
            var timestamp = _time.GetUtcNow().ToUnixTimeSeconds() + clockOffsetSeconds;

            message.Headers.Add("X-Ovh-Application", _endpoint.ApplicationKey);
            message.Headers.Add("X-Ovh-Consumer", _endpoint.ConsumerKey);
            message.Headers.Add("X-Ovh-Timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The signature covers the resolved absolute address, query included. Any change to
            // the URI after this line would make it disagree with what is sent.
            var signature = OvhcloudSigner.Sign(_endpoint.ApplicationSecret, _endpoint.ConsumerKey, call.Method, uri.AbsoluteUri, body, timestamp);

            message.Headers.Add("X-Ovh-Signature", signature);
        }

        return message;
    }
}

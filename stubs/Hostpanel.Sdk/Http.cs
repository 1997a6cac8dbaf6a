// Stand-in for the Hostpanel panel's plugin SDK, which no registry serves: the HTTP capability the
// panel hands a plugin, doing its real work (deadline, bounded body, host check).
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>What went wrong with one HTTP exchange.</summary>
public enum PluginHttpFault
{
    TooLarge,
    Mismatch,
    TimedOut,
    Unreachable,
}

/// <summary>An HTTP exchange that failed in a way the capability names.</summary>
public sealed class PluginHttpException(PluginHttpFault fault)
    : Exception($"The HTTP exchange failed: {fault}.")
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends a plugin's requests within a deadline and reads their answers within a bound.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the message and answers once the headers arrive.</summary>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage message, TimeSpan deadline, CancellationToken ct) =>
        WithinAsync(deadline, ct, token => client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>Reads the answer's body, refusing one past <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan deadline, CancellationToken ct) =>
        WithinAsync(deadline, ct, async token =>
        {
            if (response.Content.Headers.ContentLength > maxBytes)
            {
                throw new PluginHttpException(PluginHttpFault.TooLarge);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var buffer = new byte[16384];
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                // The length header can be absent or wrong, so the bound is kept on what arrives.
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        });

    /// <summary>Refuses an answer whose request did not go to the base address's scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        if (response.RequestMessage?.RequestUri is not { IsAbsoluteUri: true } answered
            || Uri.Compare(answered, baseAddress, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.Mismatch);
        }
    }

    /// <summary>Runs the work under the deadline; the caller's own cancellation stays a cancellation.</summary>
    private async Task<T> WithinAsync<T>(TimeSpan deadline, CancellationToken ct, Func<CancellationToken, Task<T>> work)
    {
        using var timer = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable);
        }
    }
}

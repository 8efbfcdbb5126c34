// Stands in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the Slack plug-in calls.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>A call to an outside service that failed on the way, or took too long.</summary>
public sealed class PluginHttpException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Outgoing HTTP for plug-ins, with timeouts measured on the given clock.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request and returns once the headers are read.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException($"No answer within {timeout}.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new PluginHttpException("The request did not reach the service.", exception);
        }
    }

    /// <summary>Throws when the answer came from another host than the one asked, as after a redirect.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri requested)
    {
        var answered = response.RequestMessage?.RequestUri;
        if (answered is not null && !string.Equals(answered.Host, requested.Host, StringComparison.OrdinalIgnoreCase))
            throw new PluginHttpException("The answer came from another host than the one asked.");
    }

    /// <summary>Reads the whole body, refusing one longer than <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token);
            using var kept = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await body.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (kept.Length + read > maxBytes)
                    throw new PluginHttpException($"The answer is longer than {maxBytes} bytes.");
                kept.Write(buffer, 0, read);
            }

            return kept.ToArray();
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException($"The answer was not read within {timeout}.", exception);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            throw new PluginHttpException("The answer could not be read.", exception);
        }
    }
}

// Stand-in for the hosting panel's SDK (Hostpanel.Sdk.Plugins.Http): the sending helper a plugin
// calls, doing the real deadline, body-bound and final-host work.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>A fault of the HTTP machinery, by kind.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"HTTP fault: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends under a deadline kept on the given clock, and reads bounded bodies.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan deadline, CancellationToken ct)
    {
        using var timeout = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, exception);
        }
        catch (HttpRequestException exception)
        {
            throw new PluginHttpException(PluginHttpFault.TransportFailed, exception);
        }
    }

    /// <summary>The body, refused as ResponseTooLarge once it passes <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan deadline, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);

        using var timeout = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token);
            var kept = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (kept.Length + read > maxBytes)
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
                kept.Write(buffer, 0, read);
            }

            return kept.ToArray();
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, exception);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.TransportFailed, exception);
        }
    }

    /// <summary>Refuses, as RedirectedAway, an answer whose final request went to another scheme, host or port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null || Uri.Compare(final, baseAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            throw new PluginHttpException(PluginHttpFault.RedirectedAway);
    }
}

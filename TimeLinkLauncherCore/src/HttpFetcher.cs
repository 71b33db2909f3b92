using System.Net.Http;
using System.Net.Sockets;

namespace TimeLinkLauncher.Core;

/// <summary>A request that did not give what was asked for. Transient failures are worth another try.</summary>
public sealed class FetchException(string message, bool transient = false, Exception? inner = null) : Exception(message, inner)
{
    public bool Transient { get; } = transient;
}

/// <summary>The <see cref="IFetcher"/> over HttpClient, its failures put in words by <see cref="NetFailure"/>.</summary>
public sealed class HttpFetcher : IFetcher
{
    readonly HttpClient client;
    readonly TimeSpan timeout;

    public HttpFetcher(TimeSpan timeout)
    {
        this.timeout = timeout;
        client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TimeLinkLauncher");
    }

    public async Task<string> GetTextAsync(string url, string accept, CancellationToken cancel)
    {
        // Send disposes the request, as it does a download's.
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd(accept);
        return await Send(url, cancel, async (response, timer) => await response.Content.ReadAsStringAsync(timer.Token).ConfigureAwait(false), request).ConfigureAwait(false);
    }

    public Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel) =>
        Send(url, cancel, async (response, timer) =>
        {
            await using var from = await response.Content.ReadAsStreamAsync(timer.Token).ConfigureAwait(false);
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await from.ReadAsync(buffer, timer.Token).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, n), timer.Token).ConfigureAwait(false);
                progress(done += n);
                // The timeout is for a server gone silent, not for the whole file: each chunk restarts it.
                timer.CancelAfter(timeout);
            }
            return true;
        }, new HttpRequestMessage(HttpMethod.Get, url));

    /// <summary>Sends and reads within the timeout (a download's restarts with each chunk); as NetFailure words them, a timeout, a refused connection, an answer cut off
    /// or a 5xx/429 is transient, other failures are not.</summary>
    async Task<T> Send<T>(string url, CancellationToken cancel, Func<HttpResponseMessage, CancellationTokenSource, Task<T>> read, HttpRequestMessage request)
    {
        var uri = new Uri(url);
        var host = uri.Host;
        var proxy = HttpClient.DefaultProxy.IsBypassed(uri) ? null : HttpClient.DefaultProxy.GetProxy(uri);
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timer.CancelAfter(timeout);
        try
        {
            using (request)
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false))
            {
                var status = (int)response.StatusCode;
                if (status >= 400)
                    throw new FetchException(NetFailure.Status(status, host), transient: status >= 500 || status == 429);
                return await read(response, timer).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new FetchException(NetFailure.TimedOut(host), transient: true);
        }
        catch (HttpRequestException e)
        {
            throw new FetchException(NetFailure.Why(e, host, proxy), transient: e.HttpRequestError is HttpRequestError.InvalidResponse or HttpRequestError.ResponseEnded
                || e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused or SocketError.TimedOut }, e);
        }
        catch (IOException e)
        {
            throw new FetchException(NetFailure.Why(new HttpRequestException(HttpRequestError.ResponseEnded, e.Message, e), host), transient: true, e);
        }
    }
}

using System.Net.Http;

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
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd(accept);
        return await Send(url, cancel, async (response, token) => await response.Content.ReadAsStringAsync(token).ConfigureAwait(false), request).ConfigureAwait(false);
    }

    public Task DownloadAsync(string url, Stream to, Action<long> progress, CancellationToken cancel) =>
        Send(url, cancel, async (response, token) =>
        {
            await using var from = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await from.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, n), token).ConfigureAwait(false);
                progress(done += n);
            }
            return true;
        }, new HttpRequestMessage(HttpMethod.Get, url));

    /// <summary>Sends and reads within the timeout; a timeout, a refused connection or a 5xx/429 is transient, other answers are not.</summary>
    async Task<T> Send<T>(string url, CancellationToken cancel, Func<HttpResponseMessage, CancellationToken, Task<T>> read, HttpRequestMessage request)
    {
        var host = new Uri(url).Host;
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
                return await read(response, timer.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new FetchException(NetFailure.TimedOut(host), transient: true);
        }
        catch (HttpRequestException e)
        {
            throw new FetchException(NetFailure.Why(e, host), transient: e.StatusCode is null or >= System.Net.HttpStatusCode.InternalServerError, e);
        }
        catch (IOException e)
        {
            throw new FetchException(NetFailure.Why(new HttpRequestException(HttpRequestError.ResponseEnded, e.Message, e), host), transient: true, e);
        }
    }
}

/*
 * Wraps an inner handler and resends a request when it fails in a way judged temporary, returning
 * the first success or the last response. A 408 or 503 status is retried after a delay. An
 * exception is retried only when NetworkError.LikelyRepresentsNoConnection returns true;
 * cancellation and any other exception propagate at once. The delay is the constructor's
 * retryDelayHardCoded when given, else 10 ms after a connection failure and 2 seconds after a
 * retryable status.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Plugins
{
    /// <summary>
    /// Handles retries for 503 status codes, as well as general request timeouts.
    /// </summary>
    internal class HttpMessageRetryHandler : DelegatingHandler
    {
        private const int MaxRetries = 5;
        private static readonly HttpStatusCode[] RetryableStatuses = { HttpStatusCode.RequestTimeout, HttpStatusCode.ServiceUnavailable };
        private readonly TimeSpan? _retryDelayHardCoded;

        public HttpMessageRetryHandler(HttpMessageHandler innerHandler, TimeSpan? retryDelayHardCoded = null)
        {
            InnerHandler = innerHandler ?? throw new ArgumentNullException(nameof(innerHandler));
            _retryDelayHardCoded = retryDelayHardCoded;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            TimeSpan? delayBeforeRetry = null;

            // tryCount runs from 0 to MaxRetries, so there are up to six attempts: the first send
            // plus five retries, each preceded by the delay.
            for (int tryCount = 0; tryCount <= MaxRetries; tryCount++)
            {
                if (tryCount > 0)
                    await Task.Delay(delayBeforeRetry!.GetValueOrDefault()).ConfigureAwait(false);

                try
                {
                    response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (ex is OperationCanceledException)
                        throw; // The call was cancelled or timed out

                    var likelyWasTimeoutDueToLackOfConnection = NetworkError.LikelyRepresentsNoConnection(ex);

                    if (likelyWasTimeoutDueToLackOfConnection == true)
                    {
                        delayBeforeRetry = _retryDelayHardCoded ?? TimeSpan.FromMilliseconds(10);
                        if (tryCount == MaxRetries)
                            throw; // Out of retries.
                        else
                            continue; // OK. Lack of network connection, so retry.
                    }

                    throw; // Unknown reason for error so should not retry
                }

                if (response.IsSuccessStatusCode == true)
                    return response;

                if (RetryableStatuses.Contains(response.StatusCode) == true)
                    delayBeforeRetry = delayBeforeRetry ?? _retryDelayHardCoded ?? TimeSpan.FromSeconds(2);
                else
                    return response;
            }
            // Reached only after the sixth attempt got 408 or 503, and that last response is
            // returned unchanged.
            return response;
        }
    }
}

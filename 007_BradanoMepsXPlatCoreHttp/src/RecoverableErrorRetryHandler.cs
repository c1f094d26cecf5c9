/*
 * Delegating handler that retries a send after short pauses when the failure looks like a lost
 * connection, and rethrows every other failure unchanged. It allows up to five attempts in total.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.Http
{
    public sealed class RecoverableErrorRetryHandler: DelegatingHandler
    {
        private const int MaxRetries = 5;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // MaxRetries counts total attempts, so with 5 there is one send plus up to four
            // retries, with a 100 ms pause before each retry.
            for (var attempt = 0; attempt < MaxRetries; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
                }

                try
                {
                    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    switch (ex)
                    {
                        // Cancellation is never retried, so a cancelled token stops the loop at
                        // once.
                        case OperationCanceledException _:
                            throw;

                        default:
                            // Only a definite true retries; false and null (unknown) both rethrow.
                            switch (HttpRequestErrorImpl.LikelyRepresentsNoConnection(ex))
                            {
                                case true:
                                    // On the fifth attempt (attempt 4) the connection error is
                                    // rethrown instead of retried.
                                    if (attempt == MaxRetries - 1)
                                    {
                                        throw;
                                    }

                                    continue;

                                default:
                                    throw;
                            }
                    }
                }
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}

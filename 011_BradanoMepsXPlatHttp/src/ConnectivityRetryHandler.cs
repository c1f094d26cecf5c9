using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Http
{
    public sealed class ConnectivityRetryHandler : DelegatingHandler
    {
        private const int MaxRetries = 5;

        /// <summary>
        /// Retries only failures that look like lost connectivity, waiting 100 ms between attempts;
        /// cancellation and all other exceptions propagate at once.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Standard retry logic.
            for (int i = 0; i < MaxRetries; i++)
            {
                // There is no delay before the first attempt.
                if (i > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
                }

                try
                {
                    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) when (HttpRequestError.LikelyRepresentsNoConnection(e) is true)
                {
                    //Will only exit the loop if the max retries have been reached.
                    //Otherwise wait 100 ms and try again.
                    if (i == MaxRetries - 1)
                    {
                        throw;
                    }
                }
                catch
                {
                    throw;
                }
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);//Tried a lot. Must be out ourside our max retries.
        }
    }
}

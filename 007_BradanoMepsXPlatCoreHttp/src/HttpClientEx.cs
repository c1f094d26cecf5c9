/*
 * Wraps HttpClient GET and SEND calls so that network failures come back as IHttpRequestResult
 * values instead of exceptions. Every GetAsyncEx and SendAsyncEx overload fills in defaults and
 * forwards to one full overload, which makes the request. For a GET it then reads the body into
 * the requested payload type, or records an error. HeadAsync builds a HEAD request and routes it
 * through SendAsyncEx. Argument checks run before the try block, so bad arguments are still thrown
 * to the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Core.Http
{
    /// <summary>
    /// Extensions for the HttpClient class
    /// </summary>
    public static class HttpClientEx
    {
        /// <summary>
        /// GetAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, string requestUri) =>
            GetAsyncEx<TPayload>(httpClient, new Uri(requestUri), HttpCompletionOption.ResponseContentRead, CancellationToken.None);

        /// <summary>
        /// GetAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, Uri requestUri) =>
            GetAsyncEx<TPayload>(httpClient, requestUri, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

        /// <summary>
        /// GetAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, string requestUri, CancellationToken cancellationToken) =>
            GetAsyncEx<TPayload>(httpClient, new Uri(requestUri), HttpCompletionOption.ResponseContentRead, cancellationToken);

        /// <summary>
        /// GetAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, Uri requestUri, CancellationToken cancellationToken) =>
            GetAsyncEx<TPayload>(httpClient, requestUri, HttpCompletionOption.ResponseContentRead, cancellationToken);

        /// <summary>
        /// GetAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, string requestUri, HttpCompletionOption completionOption, CancellationToken cancellationToken) =>
            GetAsyncEx<TPayload>(httpClient, new Uri(requestUri), completionOption, cancellationToken);

		/// <summary>
		/// GetAsync - exception trapping wrapper
		/// </summary>
		public static async Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, Uri requestUri, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            // These null checks sit outside the try, so a missing client or URI throws
            // ArgumentNullException instead of becoming an error result.
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            if (requestUri == null)
			{
				throw new ArgumentNullException(nameof(requestUri));
			}

			// Stays null unless the status is a success and the body was read, and the return
			// statement below uses that null to choose the error branch.
			object payload = null;

			try
            {
                var response = await httpClient.GetAsync(requestUri, completionOption, cancellationToken).ConfigureAwait(false);
                // Only the true case is handled, so a non-success status skips reading the body
                // and leaves payload null.
                switch (response.IsSuccessStatusCode)
                {
                   case true:
                        // Matches TPayload against the three supported types in turn, and each
                        // branch reads the whole content in the matching form.
                        switch (typeof(TPayload))
                        {
                            case Type payloadType when payloadType == typeof(byte[]):
                                payload = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                                break;

                            case Type payloadType when payloadType == typeof(string):
                                payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                break;

                            case Type payloadType when payloadType == typeof(Stream):
                                payload = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                                break;

                            // This throw happens inside the try and after the request has already
                            // been sent. It is caught below and returned as an error result
                            // carrying this exception, not thrown to the caller.
                            default:
                                throw new ArgumentOutOfRangeException($"{nameof(TPayload)} must be typed as byte[], string, or Stream");
                        }

                        break;
                }

                // For example, a 404 response leaves payload null, so the result carries an error
                // with StatusCode 404 and no Exception. That error's NotConnected is therefore
                // false.
                return payload == null
                       ? HttpRequestResult.FromError<TPayload>(requestUri, HttpRequestError.FromStatus(response.StatusCode))
                       : HttpRequestResult.FromSuccess(requestUri, (TPayload) payload);
            }
            catch (Exception ex)
            {
                // Catches every exception, including cancellation, so the caller always gets a
                // result. NotConnected on the error then gives the connectivity heuristic for the
                // exception.
                return HttpRequestResult.FromError<TPayload>(requestUri, HttpRequestError.FromException(ex));
            }
		}

        /// <summary>
        /// Convenience overloads that default to reading the full response content and to no
        /// cancellation.
        /// </summary>
        public static Task<IHttpRequestResult<HttpResponseMessage>> SendAsyncEx(this HttpClient httpClient, HttpRequestMessage request) =>
            SendAsyncEx(httpClient, request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

        public static Task<IHttpRequestResult<HttpResponseMessage>> SendAsyncEx(this HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken) =>
            SendAsyncEx(httpClient, request, HttpCompletionOption.ResponseContentRead, cancellationToken);

        /// <summary>
        /// SendAsync - exception trapping wrapper
        /// </summary>
        public static async Task<IHttpRequestResult<HttpResponseMessage>> SendAsyncEx(this HttpClient httpClient, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            // Checks the request and its URI, because the result must record a non-null URI, but
            // the client itself is not checked here.
            if (request?.RequestUri == null)
            {
                throw new ArgumentNullException(nameof(request) + " or " + nameof(request) + "." + nameof(request.RequestUri));
            }

            try
            {
                var response = await httpClient.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
                // Any completed response counts as success here, whatever its status code, so the
                // caller must inspect the returned response's status.
                return HttpRequestResult.FromSuccess(request.RequestUri, response);
            }
            catch (Exception ex)
            {
                // The URI was checked for null above, so building the error result does not throw
                // on it.
                return HttpRequestResult.FromError<HttpResponseMessage>(request.RequestUri, HttpRequestError.FromException(ex));
            }
		}

        /// <summary>
        /// HeadAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, string requestUri) =>
            HeadAsync(httpClient, new Uri(requestUri), CancellationToken.None);

        /// <summary>
        /// HeadAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, Uri requestUri) =>
            HeadAsync(httpClient, requestUri, CancellationToken.None);

        /// <summary>
        /// HeadAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, string requestUri, CancellationToken cancellationToken) =>
            HeadAsync(httpClient, new Uri(requestUri), cancellationToken);

        /// <summary>
        /// HeadAsync - exception trapping wrapper
        /// </summary>
        public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, Uri requestUri, CancellationToken cancellationToken) =>
            SendAsyncEx(
                httpClient, new HttpRequestMessage
                {
                    Method = HttpMethod.Head,
                    RequestUri = requestUri
                }, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }
}

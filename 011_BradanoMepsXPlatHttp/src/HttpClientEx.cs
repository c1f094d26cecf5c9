/*
 * Extension methods on HttpClient that report failures as result objects instead of thrown
 * exceptions. Each shorter overload fills in defaults and forwards to the full GetAsyncEx or
 * SendAsyncEx, and HeadAsync is a SendAsyncEx call with a HEAD request. Failures during sending or
 * reading are caught and wrapped with the request URI.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Http
{
	public static class HttpClientEx
	{
		/// <summary>
		/// String overloads build the Uri before any try, so a null or malformed string throws to
		/// the caller instead of becoming an error result.
		/// </summary>
		public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, string requestUri) => GetAsyncEx<TPayload>(httpClient, new Uri(requestUri), HttpCompletionOption.ResponseContentRead, CancellationToken.None);

		public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, Uri requestUri) => GetAsyncEx<TPayload>(httpClient, requestUri, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

		public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, string requestUri, CancellationToken cancellationToken) => GetAsyncEx<TPayload>(httpClient, new Uri(requestUri), HttpCompletionOption.ResponseContentRead, cancellationToken);

		public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, Uri requestUri, CancellationToken cancellationToken) => GetAsyncEx<TPayload>(httpClient, requestUri, HttpCompletionOption.ResponseContentRead, cancellationToken);

		public static Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, string requestUri, HttpCompletionOption completionOption, CancellationToken cancellationToken) => GetAsyncEx<TPayload>(httpClient, new Uri(requestUri), completionOption, cancellationToken);

		public static async Task<IHttpRequestResult<TPayload>> GetAsyncEx<TPayload>(this HttpClient httpClient, Uri requestUri, HttpCompletionOption completionOption, CancellationToken cancellationToken)
		{
			// These checks sit in an async method, so they fault the returned task rather than
			// throwing at the call.
			httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
			requestUri = requestUri ?? throw new ArgumentNullException(nameof(requestUri));
			try
			{
				var response = await httpClient.GetAsync(requestUri, completionOption, cancellationToken).ConfigureAwait(false);
				object payload = null;
				// A non-success status is not an exception here: it becomes an error result built
				// from the status code, and no body is read.
				if (response.IsSuccessStatusCode)
				{
					// The body is read as the exact type asked for; any other TPayload throws
					// inside the try, so it comes back as an error result, not an exception.
					if (typeof(TPayload) == typeof(byte[]))
						payload = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					else if (typeof(TPayload) == typeof(string))
						payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					else if (typeof(TPayload) == typeof(Stream))
						payload = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
					else
						throw new ArgumentOutOfRangeException("TPayload must be typed as byte[], string, or Stream");
					return HttpRequestResult.FromSuccess(requestUri, (TPayload)payload);
				}
				return HttpRequestResult.FromError<TPayload>(requestUri, HttpRequestError.FromStatus(response.StatusCode));
			}
			catch (Exception e)
			{
				// Send failures, timeouts and cancellation of the token all end up here as error
				// results.
				return HttpRequestResult.FromError<TPayload>(requestUri, HttpRequestError.FromException(e));
			}
		}

		public static Task<IHttpRequestResult<HttpResponseMessage>> SendAsyncEx(this HttpClient httpClient, HttpRequestMessage request) => SendAsyncEx(httpClient, request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

		public static Task<IHttpRequestResult<HttpResponseMessage>> SendAsyncEx(this HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken) => SendAsyncEx(httpClient, request, HttpCompletionOption.ResponseContentRead, cancellationToken);

		/// <summary>
		/// Any response counts as success whatever its status code, so callers must check the
		/// status on the returned message and dispose of it.
		/// </summary>
		public static async Task<IHttpRequestResult<HttpResponseMessage>> SendAsyncEx(this HttpClient httpClient, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
		{
			// Although checked before the try, this still faults the returned task since the
			// method is async; the URI is needed for both result kinds.
			if (request?.RequestUri == null)
				throw new ArgumentNullException("request or request.RequestUri");
			try
			{
				var response = await httpClient.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
				return HttpRequestResult.FromSuccess(request.RequestUri, response);
			}
			catch (Exception e)
			{
				return HttpRequestResult.FromError<HttpResponseMessage>(request.RequestUri, HttpRequestError.FromException(e));
			}
		}

		public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, string requestUri) => HeadAsync(httpClient, new Uri(requestUri), CancellationToken.None);

		public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, Uri requestUri) => HeadAsync(httpClient, requestUri, CancellationToken.None);

		public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, string requestUri, CancellationToken cancellationToken) => HeadAsync(httpClient, new Uri(requestUri), cancellationToken);

		/// <summary>
		/// ResponseHeadersRead completes once headers arrive, which is all a HEAD response carries;
		/// a non-success status still comes back as a success result.
		/// </summary>
		public static Task<IHttpRequestResult<HttpResponseMessage>> HeadAsync(this HttpClient httpClient, Uri requestUri, CancellationToken cancellationToken) => SendAsyncEx(httpClient, new HttpRequestMessage { Method = HttpMethod.Head, RequestUri = requestUri }, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
	}
}

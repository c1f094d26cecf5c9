/*
 * Sends each request to its own address first, then again to each alternate endpoint in turn, and
 * returns the first usable response. The alternate endpoints come from a provider that is created
 * on first send. They are kept in a field once a non-empty list arrives. PathMutant builds each
 * alternate request, and IsResourceUnavailable decides whether a response ends the search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bradano.RenreRix.IO;
using Bradano.Meps.Jwpub.Cryptography;

namespace Bradano.RenreRix.Services.Endpoints
{
    internal sealed class EndpointFallbackHandler : DelegatingHandler
	{
		public EndpointFallbackHandler(Lazy<IEndpointProvider> createEndpointProvider = null)
		{
			// The factory runs on first use, when InnerHandler is already set, so the provider's
			// HttpClient sends through the inner handler and not back through this fallback.
			_createEndpointProvider = createEndpointProvider ?? new Lazy<IEndpointProvider>(() =>
			{
				return new EndpointProvider(
					 new HttpClient(InnerHandler),
					 new DirectoryInfo(Path.Combine(RenviniaFileStorage.DataFolderPath)),
					 Deobfuscator.ForKey);
			}, true);
		}

		/// <summary>
		/// A 304, 400 or 404 stops the fallback just as a success does.
		/// </summary>
		static readonly HttpStatusCode[] AcceptedNonSuccessStatusCodes =
		{
			HttpStatusCode.NotModified,
			HttpStatusCode.BadRequest,
			HttpStatusCode.NotFound
		};

		readonly Lazy<IEndpointProvider> _createEndpointProvider;

		IReadOnlyList<Endpoint> _currentEndpoints = new List<Endpoint>();

		protected override async Task<HttpResponseMessage> SendAsync(
			HttpRequestMessage request,
			CancellationToken cancellationToken)
		{
			// NOTE: Convert the request into more request :)
			var requests = new List<Func<HttpRequestMessage>> { () => request };

			// LastAsync waits for the endpoint sequence to complete. An empty result leaves the
			// list empty, so the next call asks the provider again.
			if (!_currentEndpoints.Any())
			{
				_currentEndpoints = await _createEndpointProvider.Value.Endpoints.LastAsync();
			}

			foreach (var endpoint in _currentEndpoints)
			{
				requests.Add(() => PathMutant(endpoint, request));
			}

			HttpResponseMessage responsible = null;
			Exception exception = null;

			// NOTE: The idea now is to take advantage of a resource endpoint's unavailability
			foreach (var function in requests)
			{
				try
				{
					responsible = await base.SendAsync(function(), cancellationToken)
						.ConfigureAwait(false);

					if (IsResourceUnavailable(responsible))
					{
						continue;
					}

					return responsible;
				}
				catch (Exception ex) when (ex is HttpRequestException
										|| ex is OperationCanceledException)
				{
					// Network failures and cancellations move on to the next endpoint; any other
					// exception ends the loop at once.
					exception = ex;
					continue;
				}
				catch (Exception ex)
				{
					// NOTE: Breaking to failover below
					exception = ex;
					break;
				}
			}

			// The last response received is returned even if it was unavailable. Only when no
			// response arrived is the last exception thrown.
			return responsible
				?? throw exception;
		}

		internal static HttpRequestMessage PathMutant(Endpoint endpoint, HttpRequestMessage previous)
		{
			var path = endpoint.PathPrefix == null
				? previous.RequestUri.AbsolutePath
				: $"{endpoint.PathPrefix}{previous.RequestUri.AbsolutePath}";

			var uriBuilder = new UriBuilder
			{
				Host = endpoint.Domain,
				Path = path,
				Query = previous.RequestUri.Query.TrimStart('?'),
				Scheme = "https"
			};

			var uri = uriBuilder.Uri;
			var message = new HttpRequestMessage(previous.Method, uri)
			{
				Content = previous.Content,
				Version = previous.Version
			};

			foreach (var header in previous.Headers)
			{
				if (string.Equals(header.Key, "Host", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				message.Headers.TryAddWithoutValidation(header.Key, header.Value);
			}

			if (!string.IsNullOrEmpty(endpoint.Host))
			{
				message.Headers.Host = endpoint.Host;
			}

			return message;
		}

		internal static bool IsResourceUnavailable(HttpResponseMessage res)
		{
			return !res.IsSuccessStatusCode && !AcceptedNonSuccessStatusCodes.Contains(res.StatusCode);
		}
	}
}

using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Http
{
	public sealed class HttpClientBuilder
	{
		public static implicit operator HttpClient(HttpClientBuilder builder)
		{
			if (builder == null)
				throw new ArgumentNullException(nameof(builder));
			return builder.Build();
		}

		private static readonly HttpMessageHandler NativeHandler = new NativeClientHandler();

		private readonly List<DelegatingHandler> _userHandlers = new List<DelegatingHandler>();

		public HttpClientBuilder AddHandler(DelegatingHandler handler)
		{
			if (handler == null)
				throw new ArgumentNullException(nameof(handler));
			// Handlers run in the order they were added. Each passes requests on through a link that
			// follows the chain of the client sending them, so a handler shared by several built
			// clients (a builder used again after Build) sends each request down its own client's chain.
			handler.InnerHandler ??= new ChainLink(handler);
			_userHandlers.Add(handler);
			return this;
		}

		public HttpClient Build()
		{
			// Handlers are not disposed with the client, since disposeHandler is false.
			if (_userHandlers.Any())
				return new HttpClient(new ChainLink(_userHandlers.ToArray()), false);
			// The native handler is static and shared by all clients, so a client must never
			// dispose it.
			return new HttpClient(NativeHandler, false);
		}

		/// <summary>
		/// Sends a request to the handler after Owner in the request's chain (the native handler after
		/// the last); the link a client starts with stamps its chain on the request.
		/// </summary>
		private sealed class ChainLink : HttpMessageHandler
		{
			private static readonly HttpRequestOptionsKey<DelegatingHandler[]> ChainKey = new HttpRequestOptionsKey<DelegatingHandler[]>(nameof(HttpClientBuilder));
			private readonly DelegatingHandler _owner;
			private readonly DelegatingHandler[] _chain;

			public ChainLink(DelegatingHandler owner) => _owner = owner;

			public ChainLink(DelegatingHandler[] chain) => _chain = chain;

			protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
			{
				if (_chain != null)
					request.Options.Set(ChainKey, _chain);
				request.Options.TryGetValue(ChainKey, out var chain);
				var next = _chain != null ? 0 : Array.IndexOf(chain, _owner) + 1;
				var handler = next < chain.Length ? chain[next] : NativeHandler;
				return new HttpMessageInvoker(handler, false).SendAsync(request, cancellationToken);
			}
		}
	}
}

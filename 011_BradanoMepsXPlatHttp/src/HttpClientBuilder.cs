using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;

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
			// Each new handler becomes the inner handler of the one before it, so handlers run in
			// the order they were added.
			if (_userHandlers.Any()) _userHandlers.Last().InnerHandler = handler;
			_userHandlers.Add(handler);
			return this;
		}

		public HttpClient Build()
		{
			if (_userHandlers.Any())
			{
				// The last user handler is pointed at the shared native handler on each Build.
				// Handlers are not disposed with the client, since disposeHandler is false.
				_userHandlers.Last().InnerHandler = NativeHandler;
				return new HttpClient(_userHandlers.First(), false);
			}
			// The native handler is static and shared by all clients, so a client must never
			// dispose it.
			return new HttpClient(NativeHandler, false);
		}
	}
}

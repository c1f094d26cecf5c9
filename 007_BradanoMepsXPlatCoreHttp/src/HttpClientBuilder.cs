using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Bradano.Meps.XPlat.Core.Http
{
    /// <summary>
    /// A builder for HTTP clients that permits the addition of compliant delegating handlers to the user side of the
    /// HTTP processing stack (between the user request representation and the system-level HttpMessageHandler).
    /// </summary>
    public sealed class HttpClientBuilder
    {
        /// <summary>
        /// One static instance serves every client built here, so all clients share the same native
        /// handler stack.
        /// </summary>
        private static readonly NativeMessageHandler NativeMessageHandler = new NativeMessageHandler();

        public static implicit operator HttpClient(HttpClientBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            return builder.Build();
        }

        private readonly List<DelegatingHandler> _userHandlers = new List<DelegatingHandler>();

        /// <summary>
        /// Adds an externally-provided HTTP handler to the stack of user-provided handlers. Manual addition of handlers is useful for a variety of cross-cutting purposes,
        /// including authentication, header and logging modification, and low-level request switching for load balancing.
        /// </summary>
        public HttpClientBuilder AddHandler(DelegatingHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            // Each new handler becomes the inner handler of the previous last one, so handlers run
            // in the order they were added. For example, adding A then B gives A → B → native.
            if (_userHandlers.Count > 0)
            {
                _userHandlers.Last().InnerHandler = handler;
            }

            _userHandlers.Add(handler);
            return this;
        }

        /// <summary>
        /// Builds an immutable <see cref="HttpClient"/> instance from the built-in handler stack and user-provided handlers.
        /// </summary>
        public HttpClient Build()
        {
            if (_userHandlers.Count > 0)
            {
                // The chain is closed onto the native handler only at build time, so more handlers
                // can still be added before Build.
                _userHandlers.Last().InnerHandler = NativeMessageHandler;
                // Passing false stops disposal of the HttpClient from disposing the handler chain.
                // The chain includes the shared static native handler.
                return new HttpClient(_userHandlers[0], false);
            }
            else
            {
                return new HttpClient(NativeMessageHandler, false);
            }
        }
    }
}

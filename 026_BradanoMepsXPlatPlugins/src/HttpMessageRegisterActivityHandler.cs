using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.Plugins
{
	/// <summary>
	/// Registers network activity while dispatching a request to the inner handler.
	/// </summary>
	public class HttpMessageRegisterActivityHandler : DelegatingHandler
	{
		/// <summary>
		/// Counts one activity for each request sent through this handler.
		/// </summary>
		public HttpMessageRegisterActivityHandler(HttpMessageHandler innerHandler)
		{
            InnerHandler = innerHandler ?? throw new ArgumentNullException(nameof(innerHandler));
        }

		public HttpMessageRegisterActivityHandler()
		{
        }

		/// <summary>
		/// Unregister runs once the inner handler has answered or failed.
		/// </summary>
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
            NetworkActivityRegistrar.RegisterActivity();
            try
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                NetworkActivityRegistrar.UnregisterActivity();
            }
        }
	}
}

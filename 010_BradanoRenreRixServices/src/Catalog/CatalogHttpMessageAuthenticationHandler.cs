/*
 * HTTP pipeline stage that adds a Basic Authorization header to each outgoing request whenever
 * catalog authentication reports it is required. It then passes the request on to the inner
 * handler, which is a new HttpClientHandler by default.
 */
using System.IO;
using CommonServiceLocator;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Services.Catalog
{
    public class CatalogHttpMessageAuthenticationHandler : DelegatingHandler
    {
        private readonly ICatalogAuthentication _catalogAuthentication;

        public CatalogHttpMessageAuthenticationHandler(ICatalogAuthentication catalogAuthentication = null,
            HttpMessageHandler innerHandler = null)
        {
            InnerHandler = innerHandler ?? new HttpClientHandler();
            _catalogAuthentication = catalogAuthentication ?? ServiceLocator.Current.GetInstance<ICatalogAuthentication>();
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // When authentication is not required, the request passes through untouched.
            // Otherwise, a header value that will not parse throws InvalidDataException, and the
            // request is not sent without credentials.
            if (_catalogAuthentication.AuthenticationRequired)
            {
                AuthenticationHeaderValue headerValue;
                if (!AuthenticationHeaderValue.TryParse(_catalogAuthentication.GetBasicAuthorizationHeaderValue(),
                    out headerValue))
                {
                    throw new InvalidDataException("Basic authorization header string could not parsed");
                }

                request.Headers.Authorization = headerValue;
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}

using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Bradano.Meps.XPlat.Plugins
{
    public static class HttpRequestHeadersExtensions
    {
        /// <summary>
        /// Joins each product as "Name/Version", or just "Name" when there is no version, and each
        /// comment as it is, separated by spaces. For example, "App/1.2 Mono". Returns null when the
        /// result is empty or whitespace.
        /// </summary>
        public static string? ConcatUserAgentProductsHeaderValue(this HttpRequestHeaders headers)
        {
            if (headers?.UserAgent == null)
                return null;

            var servicePointUserAgentsAsString = from h in headers.UserAgent
                                                 select h.Product == null ? h.Comment : h.Product.Name + (h.Product.Version == null ? string.Empty : "/" + h.Product.Version);
            var alltogether = string.Join(" ", servicePointUserAgentsAsString);
            if (string.IsNullOrWhiteSpace(alltogether))
                return null;

            return alltogether;
        }
    }
}

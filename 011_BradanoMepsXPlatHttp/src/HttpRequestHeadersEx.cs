using System.Linq;
using System.Net.Http.Headers;

namespace Bradano.Meps.XPlat.Http
{
    /// <summary>
    /// Adds extensions for the <see cref="HttpRequestHeaders"/> type.
    /// </summary>
    public static class HttpRequestHeadersEx
    {
        /// <summary>
        /// Concatenates all the header values of the
        /// <see cref="HttpHeaderValueCollection{T}"/> in <paramref name="userAgent"/>,
        /// resulting in a single string that can be used in the platform-specific
        /// invalidation routine.
        /// </summary>
        /// <param name="userAgent">The header values to concatenate.</param>
        /// <returns>A single string containing all the concatenated values</returns>
        public static string? ConcatUserAgentProductInfoHeaderValues(
            this HttpHeaderValueCollection<ProductInfoHeaderValue> userAgent)
        {
            // Each product becomes "Name/Version", or just "Name" when Version is null, and a
            // comment entry stays as it is, joined by spaces; for example "App/2.1 (Linux)".
            var result = string.Join(
                " ",
                userAgent.Select(
                    header => header.Product == null ? header.Comment : $"{header.Product.Name}" +
                              $"{(header.Product.Version == null ? string.Empty : $"/{header.Product.Version}")}"));

            // An empty collection joins to an empty string, which is reported as null rather than
            // as a blank header.
            if (string.IsNullOrWhiteSpace(result))
                return null;

            return result;
        }
    }
}

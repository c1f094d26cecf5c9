// Stand-in for Xamarin.Android.Net.AndroidClientHandler: sends real HTTP through HttpClientHandler,
// to the local server AndroidDevice.HostMap names for the request's host, and fails the way the
// native stack does, with Java.Net / Java.IO exceptions.
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Android.App;

namespace Xamarin.Android.Net
{
    public class AndroidClientHandler : HttpClientHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var requestUri = request.RequestUri;
            // Unlike the real handler, which sends to the host as given, the request goes to the
            // mapped address, and the finally block restores the caller's URI afterwards.
            request.RequestUri = AndroidDevice.MapHost(requestUri);
            try
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw ex.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => new Java.Net.UnknownHostException(requestUri.Host, ex),
                    HttpRequestError.ConnectionError when ex.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused }
                        => new Java.Net.ConnectException("Failed to connect to " + requestUri.Authority, ex),
                    HttpRequestError.ConnectionError or HttpRequestError.ResponseEnded => new Java.Net.SocketException("Connection reset", ex),
                    _ => new Java.IO.IOException(ex.Message, ex)
                };
            }
            finally
            {
                request.RequestUri = requestUri;
            }
        }
    }
}

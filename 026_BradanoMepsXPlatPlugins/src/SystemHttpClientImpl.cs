using System.Net.Http;

namespace Bradano.Meps.XPlat.Plugins
{
    /// <summary>
    /// All instances share one static handler chain, so retry and activity reporting apply to every
    /// request made through this type.
    /// </summary>
    internal class SystemHttpClientImpl : System.Net.Http.HttpClient
    {
        /// <summary>
        /// Delegating handlers chained together so that HTTP requests are both re-tried when appropriate and
        /// reported as an ongoing network activity as long as the underlying connection is open.
        /// </summary>
        private static readonly DelegatingHandler ChainedHandlers =
            new HttpMessageRetryHandler(new HttpMessageRegisterActivityHandler(VersionAwareAndroidHttpClientHandlerFactory.Create()));

        internal SystemHttpClientImpl() : base(ChainedHandlers, false)
        {
            
        }
    }
}

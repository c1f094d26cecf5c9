using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Work;
using Validation;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.ImageLoading
{
    // We basically need to intercept the DownloadCache's HttpClient in its DownloadAsync function to insert our own
    // authentication if set as necessary. The HttpClient is private, so we need to intercept at our own class level.
    public class CustomDownloadCache : DownloadCache, IGatekeeperClient
    {
        private readonly ICatalogAuthentication _catalogAuthentication;
        /// <summary>
        /// Both arguments are required. A null throws before any download is attempted.
        /// </summary>
        public CustomDownloadCache(ICatalogAuthentication catalogAuthentication, Configuration configuration) : base(configuration)
        {
            Requires.NotNull(catalogAuthentication, nameof(catalogAuthentication));
            Requires.NotNull(configuration, nameof(configuration));

            _catalogAuthentication = catalogAuthentication;
        }

        /// <summary>
        /// Sealed so that subclasses cannot bypass the authentication header and the offline gate.
        /// </summary>
        protected sealed override Task<byte[]> DownloadAsync(string url, CancellationToken token, HttpClient client, TaskParameter parameters, DownloadInformation downloadInformation)
        {
            // If authentication is required, adapt our client to send it (override)
            if (_catalogAuthentication.AuthenticationRequired)
            {
                // An unparsable header string stops the download with an exception instead of
                // sending the request without credentials.
                if (!AuthenticationHeaderValue.TryParse(_catalogAuthentication.GetBasicAuthorizationHeaderValue(), out var basicAuthValue))
                {
                    throw new InvalidDataException("Basic authorization header string could not parsed");
                }
                
                // This is set on the client's default headers, so it applies to every later
                // request that client sends, not only this one.
                client.DefaultRequestHeaders.Authorization = basicAuthValue;
            }

            // The download runs through the gatekeeper. When the "offline_mode_gate_locked" gate
            // applies, the default result comes back instead of downloaded bytes.
            return this.GatekeeperAsync().GetResultOrDefaultAsync(() => base.DownloadAsync(url, token, client, parameters, downloadInformation), new[] { "offline_mode_gate_locked" });
        }
    }
}

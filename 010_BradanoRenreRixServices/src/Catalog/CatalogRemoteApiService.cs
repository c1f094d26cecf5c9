/*
 * Builds URIs and authorized HTTP requests for a remote static file server that holds catalog
 * files and assets, and wraps the catalog downloads. Each catalog type maps to a base host and a
 * relative root. Catalog files sit under catalogs/<API version segment>, with an extra sl segment
 * for sign-language catalogs, while assets sit under assets. Every fetch is built by
 * BuildCatalogRequestMessage, which reads the credential only when the request is made, and is
 * sent through the shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using CommonServiceLocator;
using Newtonsoft.Json;
using Validation;
using Bradano.RenreRix.Services.DataTransfer.Catalog;
using Bradano.RenreRix.Services.Http;
using Bradano.Meps.XPlat.Plugins;
using HttpClient = Bradano.Meps.XPlat.Plugins.HttpClient;

[assembly: InternalsVisibleTo("RenreRix.Services.Tests")]
namespace Bradano.RenreRix.Services.Catalog
{
    /// <summary>
    /// A service for performing calls related to the catalog against our remote static file server.
    /// </summary>
    public class CatalogRemoteApiService: ICatalogRemoteApiService
    {
        /// <summary>
        /// File names requested from the catalog folder that BuildCatalogFileUri builds. The two
        /// info files are gzip-extracted after download.
        /// </summary>
        internal const string CatalogSignatureFileName = "catalog.sig";
        internal const string CatalogInfoFileName = "catalog.info.json.gz";
        internal const string CatalogFileName = "catalog.db.gz";
        internal const string DeltaInfoFileName = "delta.info.json.gz";
        /// <summary>
        /// IsObsoleteAsync fetches this file and treats the remote API as obsolete only when its
        /// text exactly equals the content constant below.
        /// </summary>
        internal const string ApiObsolescenceSentinelFileName = "OBSOLETE";
        internal const string ApiObsolescenceSentinelFileContent = "32cc5805ccd726153ecfa63d7142db0fa199720078ad671280fd88fb67c59538";

        private const string AssetsSegment = "assets";
        private const string CatalogsSegment = "catalogs";
        private const string SignLanguageSegment = "sl";

        /// <summary>
        /// Used as a key into ApiVersionSegments, so it needs an entry there, or
        /// BuildCatalogFileUri throws KeyNotFoundException.
        /// </summary>
        private const int CurrentApiVersion = 3;

        /// <summary>
        /// The segment to use in remote paths for different versions of the API
        /// </summary>
        private static readonly Dictionary<int, string> ApiVersionSegments = 
            new Dictionary<int, string>
            {
                { 3, "v3" }
            };

        /// <summary>
        /// This dictionary and the one below are indexed directly, so every CatalogType passed in
        /// needs an entry in each, or the lookup throws KeyNotFoundException. The base URIs have no
        /// path, so relative paths resolve from the host root.
        /// </summary>
        private static readonly Dictionary<CatalogType, Uri> BaseUrisByCatalogType =
            new Dictionary<CatalogType, Uri>
            {
                { CatalogType.Dev, new UriBuilder("https", "catalog-staging.example").Uri },
                { CatalogType.DevStable, new UriBuilder("https", "catalog-staging.example").Uri },
                { CatalogType.Draft, new UriBuilder("https", "catalog-staging.example").Uri },
                { CatalogType.Production, new UriBuilder("https", "download-a.akamaihd.net").Uri },
            };

        private static readonly Dictionary<CatalogType, string> RelativePathsByCatalogType =
            new Dictionary<CatalogType, string>
            {
                { CatalogType.Dev, "dev/current/" },
                { CatalogType.DevStable, "stb/current/" },
                { CatalogType.Draft, "dft/current/" },
                { CatalogType.Production, "meps/renvinia/current/" },
            };

        private readonly ICatalogAuthentication _catalogAuthentication;

        /// <summary>
        /// Indicates whether the catalog should be sign language.
        /// </summary>
        private readonly bool _isSignLanguageCatalog;

        /// <summary>
        /// isSignLanguageCatalog defaults to true, which adds the sl segment to every catalog file
        /// URI. Pass false to use the plain catalog folder.
        /// </summary>
        public CatalogRemoteApiService(ICatalogAuthentication catalogAuthentication = null, bool isSignLanguageCatalog = true)
        {
            _catalogAuthentication = catalogAuthentication ?? ServiceLocator.Current.GetInstance<ICatalogAuthentication>();
            _isSignLanguageCatalog = isSignLanguageCatalog;
        }

        public Uri BuildAbsoluteUriForRemoteJWPubAssets(CatalogType catalogType, string catalogNameFragment)
        {
            Requires.NotNull(catalogNameFragment, nameof(catalogNameFragment));
            // Path.Combine drops all earlier parts when a later argument is rooted. A leading '/'
            // on the fragment would therefore lose the catalog root and the assets segment, and
            // trimming it keeps the full path.
            catalogNameFragment = catalogNameFragment.TrimStart('/');

            // Dev assets resolve directly under the host root, so x/y becomes <Dev host>/x/y.
            // Other types get their relative root plus assets, so Production gives
            // meps/renvinia/current/assets/x/y.
            if (catalogType == CatalogType.Dev)
            {
                return new Uri(BaseUrisByCatalogType[catalogType], catalogNameFragment);
            }
                        
            return new Uri(BaseUrisByCatalogType[catalogType], Path.Combine(RelativePathsByCatalogType[catalogType], AssetsSegment, catalogNameFragment));
        }

        /// <summary>
        /// Like the non-Dev asset path, but Dev also gets its relative root and assets segment,
        /// e.g. dev/current/assets/x/y. The fragment is trimmed for the same Path.Combine reason.
        /// </summary>
        public Uri BuildAbsoluteUriForRemoteImageAssets(CatalogType catalogType, string catalogNameFragment)
        {
            Requires.NotNull(catalogNameFragment, nameof(catalogNameFragment));
            catalogNameFragment = catalogNameFragment.TrimStart('/');

            string catalogFilePath = Path.Combine(RelativePathsByCatalogType[catalogType], AssetsSegment, catalogNameFragment);
            return new Uri(BaseUrisByCatalogType[catalogType], catalogFilePath);
        }
        
        public Uri BuildCatalogFileUri(CatalogType catalogType, string filename)
        {
            Requires.NotNullOrEmpty(filename, nameof(filename));
            
            // For Draft and catalog.sig, this gives dft/current/catalogs/v3/sl/catalog.sig for a
            // sign-language service and dft/current/catalogs/v3/catalog.sig otherwise.
            string catalogFilePath = _isSignLanguageCatalog
                ? Path.Combine(RelativePathsByCatalogType[catalogType], CatalogsSegment, ApiVersionSegments[CurrentApiVersion], SignLanguageSegment, filename)
                : Path.Combine(RelativePathsByCatalogType[catalogType], CatalogsSegment, ApiVersionSegments[CurrentApiVersion], filename);

            return new Uri(BaseUrisByCatalogType[catalogType], catalogFilePath);
        }

        /// <summary>
        /// The request result's error is not inspected; only its payload is returned.
        /// </summary>
        public async Task<string> GetCurrentCatalogSignatureAsync(CatalogType catalogType)
        {
            var relativePath = BuildCatalogFileUri(catalogType, CatalogSignatureFileName);

            var requestResult = await HttpClient.GetAsync<string>(BuildCatalogRequestMessage(HttpMethod.Get, relativePath)).ConfigureAwait(false);
            return requestResult.Payload;
        }

        public async Task<CatalogInfo> GetCurrentCatalogInfoAsync(CatalogType catalogType)
        {
            var path = BuildCatalogFileUri(catalogType, CatalogInfoFileName);

            var httpResult = await HttpClient.SendAsync(BuildCatalogRequestMessage(HttpMethod.Get, path)).ConfigureAwait(false);

            if (httpResult.Payload != null)
            {
                // The body is gzip-extracted, decoded as UTF-8 and deserialized from JSON. A
                // missing payload gives null rather than an exception.
                var data = await httpResult.Payload.GetAndExtractStaticGZipFileAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<CatalogInfo>(Encoding.UTF8.GetString(data, 0, data.Length));
            }
            return null;
        }

        public async Task<CatalogDeltaInfo> GetCurrentDeltaInfoAsync(CatalogType catalogType)
        {
            var relativePath = BuildCatalogFileUri(catalogType, DeltaInfoFileName);

            var httpResult = await HttpClient.SendAsync(
                BuildCatalogRequestMessage(HttpMethod.Get, relativePath)
                ).ConfigureAwait(false);


            if (httpResult.Payload != null)
            {
                var data = await httpResult.Payload.GetAndExtractStaticGZipFileAsync().ConfigureAwait(false);
                // Same download and extraction as GetCurrentCatalogInfoAsync, but the decoded text
                // goes to the CatalogDeltaInfo constructor instead of the JSON deserializer.
                return new CatalogDeltaInfo(Encoding.UTF8.GetString(data, 0, data.Length));
            }
            return null;
        }

        public async Task<bool?> IsObsoleteAsync(CatalogType catalogType)
        {
            var httpResult = await HttpClient.GetAsync<byte[]>(
                BuildCatalogRequestMessage(HttpMethod.Get, BuildCatalogFileUri(catalogType, ApiObsolescenceSentinelFileName))
                ).ConfigureAwait(false);

            // There are three outcomes. A 404 means there is no sentinel file, so the result is
            // false. Any other failure without a payload gives null, meaning unknown. Otherwise
            // the result is true only for an ordinal match with the expected content, so even a
            // trailing newline in the file yields false.
            if (httpResult.Error?.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }

            var data = httpResult.Payload;
            return data == null
                ? (bool?)null
                : Encoding.UTF8.GetString(data, 0, data.Length).Equals(ApiObsolescenceSentinelFileContent);
        }

        public async Task<bool?> IsTestCatalogServerReachableAsync()
        {
            HttpResponseMessage response = null;
            try
            {
                // A HEAD request to the Dev base URI checks the server without downloading a body,
                // and any exception counts as unreachable.
                response = (await HttpClient.SendAsync(BuildCatalogRequestMessage(HttpMethod.Head, BaseUrisByCatalogType[CatalogType.Dev])).ConfigureAwait(false)).Payload;
            }
            catch
            {
                return false;
            }

            // A 401 counts as reachable, because the server answered and only asked for
            // credentials. A null response gives false.
            return response != null
                   && (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Unauthorized);
        }

        /// <summary>
        /// Sends HEAD for the compressed catalog database, so callers get status and headers
        /// without the file itself. The network result is returned unchanged.
        /// </summary>
        public async Task<INetworkRequestResult<HttpResponseMessage>> GetCatalogServerResponseAsync(CatalogType catalogType)
        {
            var relativePath = BuildCatalogFileUri(catalogType, CatalogFileName);
            return await HttpClient.SendAsync(BuildCatalogRequestMessage(HttpMethod.Head, relativePath)).ConfigureAwait(false);
        }

        public HttpRequestMessage BuildCatalogRequestMessage(HttpMethod method, Uri uri)
        {
            // Let's wait until we really need the credential to retrieve it
            // This way we can prompt the user at appropriate times.
            string authHeader = null;

            // The credential is read only when authentication is required, and at the moment each
            // request is built. Changes made through SetAuthenticationRequired therefore apply
            // from the next request on.
            if (_catalogAuthentication.AuthenticationRequired)
            {
                authHeader = _catalogAuthentication.GetBasicAuthorizationHeaderValue();
            }

            var request = new HttpRequestMessage(method, uri);

            AuthenticationHeaderValue headerValue;
            // Unlike the message handler, this drops a header value that fails to parse without
            // error, and the request goes out with no Authorization header.
            if (authHeader != null && AuthenticationHeaderValue.TryParse(authHeader, out headerValue))
            {
                request.Headers.Authorization = headerValue;
            }

            return request;
        }
    }
}

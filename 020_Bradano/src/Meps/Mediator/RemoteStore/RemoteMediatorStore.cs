/*
 * Fetches media catalog data over HTTP from a domain that is read again on every request, and
 * returns each outcome as an IHttpRequestResult instead of throwing. Each public method builds a
 * request and passes a response handler to FetchAsync. FetchAsync sends the request and turns
 * non-success statuses and any exception into error results. It runs the handler only after a
 * success status. Gzipped catalog assets go through ParseZippedResponseAsync, which decompresses
 * the text, checks its digital signature, and then reads a stream of concatenated JSON objects,
 * each tagged with a "type" and carrying an "o" payload. Types it does not handle itself go to a
 * ResultBuilder, which gathers them until one final Build call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Headers;
using Bradano.Meps.XPlat.Http;
using Bradano.Meps.Mediator.Data;
using Bradano.Meps.Mediator.Entity;
using HttpRequestError = Bradano.Meps.XPlat.Http.HttpRequestError;

namespace Bradano.Meps.Mediator.RemoteStore
{
    sealed class RemoteMediatorStore : IRemoteMediatorStore
    {
        /// <summary>
        /// The one catalog schema version accepted; ParseZippedResponseAsync rejects a catalog
        /// whose "catalogSchemaVersion" object is missing or carries any other number.
        /// </summary>
        private const int SchemaVersion = 1;
        /// <summary>
        /// Values of the "type" field on each object in a catalog stream; LanguageCatalogsType is
        /// also the property key read from the availability API response.
        /// </summary>
        private const string CatalogSchemaVersionType = "catalogSchemaVersion";
        private const string CategoryType = "category";
        private const string MediaItemType = "media-item";
        private const string LanguageType = "language";
        private const string SignatureType = "signature";
        private const string LanguageCatalogsType = "languages";

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Invoked each time a URI property is read, so a domain change takes effect on the next
        /// request without rebuilding the store.
        /// </summary>
        private readonly Func<string> _getCurrentDomain;
        private readonly ISignatureValidator _signatureValidator;

        internal RemoteMediatorStore(HttpClient httpClient, Func<string> getCurrentDomain, ISignatureValidator signatureValidator)
        {
            _httpClient = httpClient;
            _getCurrentDomain = getCurrentDomain;
            _signatureValidator = signatureValidator;
        }

        /// <summary>
        /// Each path starts with "/", so the domain is concatenated without a trailing slash.
        /// </summary>
        private string MediatorBaseUri => _getCurrentDomain.Invoke() + "/catalogs/media/";
        private string AvailabilityCheckBaseUri => _getCurrentDomain.Invoke() + "/apis/mediator/v1/media-item-availability/";
        private string ConfigUri => _getCurrentDomain.Invoke() + "/config/app-config.json";

        /// <summary>
        /// Downloads and parses one language's gzipped catalog; a 304 reply is not a success
        /// status, so FetchAsync returns an error result built from that status instead of data.
        /// </summary>
        public async Task<IHttpRequestResult<LanguageData>> GetLanguageAsync(ILanguageDataLocator locator, string currentEtag, bool addendumForcedUpdate)
        {
            var uri = new Uri(MediatorBaseUri + locator.CatalogFilePath);

            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // When addendumForcedUpdate is true, If-None-Match is left off, which forces a full
            // download even if the local copy matches.
            if (!addendumForcedUpdate && currentEtag != null && !string.IsNullOrEmpty(currentEtag))
            {
                // The server may return 304 if whatever we have locally is the same as what's on the server
                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(currentEtag));
            }
            return await FetchAsync(request, async response =>
            {
                var result = await ParseZippedResponseAsync(locator.CatalogFilePath, response, new LanguageCatalogResponseBuilder(locator.LanguageSymbol)).ConfigureAwait(false);
                // Keeps the response ETag on the parsed language so a later call can send it back;
                // a missing ETag becomes empty, which the check above then treats as having none.
                result.Language.ETag = response.Headers?.ETag?.Tag ?? string.Empty;
                return result;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a HEAD request to the same catalog path; the handler only runs after a success
        /// status, so a successful result carries true, while 304 and other statuses come back as
        /// error results.
        /// </summary>
        public Task<IHttpRequestResult<bool>> IsContentAvailableAsync(ILanguageDataLocator locator, string currentETag, bool addendumForcedUpdate)
        {
            var uri = new Uri(MediatorBaseUri + locator.CatalogFilePath);

            var request = new HttpRequestMessage(HttpMethod.Head, uri);
            if (!addendumForcedUpdate && currentETag != null && !string.IsNullOrEmpty(currentETag))
            {
                // The server may return 304 if whatever we have locally is the same as what's on the server
                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(currentETag));
            }
            return FetchAsync(request, response => Task.FromResult(response.IsSuccessStatusCode));
        }

        public Task<IHttpRequestResult<IEnumerable<ILanguageDataLocator>>> GetAvailableLanguagesAsync()
        {
            // The asset name is both the URL segment and the key passed to the signature
            // validator.
            var assetName = "languages.json.gz";   // NOTE: Don't rename this, it's NAS
            var uri = new Uri(MediatorBaseUri + assetName);

            return FetchAsync(uri, response => ParseZippedResponseAsync(assetName, response, new AvailableLanguageCatalogsBuilder()));
        }

        /// <summary>
        /// Queries the availability API for a natural key; the reply is plain JSON, read without
        /// the gzip and signature path.
        /// </summary>
        public async Task<IHttpRequestResult<IEnumerable<MediaItemTitle>>> GetAvailableLanguagesAsync(string languageAgnosticNaturalKey)
        {
            var uri = new Uri(AvailabilityCheckBaseUri + languageAgnosticNaturalKey);

            return await FetchAsync(uri, async response =>
            {
                var responseJson = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // "languageCatalogs" has a list of all language availabilities for the natural key. We are generating
                // a sequence of item titles purely because it's very handy and available within this context.
                var languageItemTitles = responseJson[LanguageCatalogsType];
                // For {"languages": {"E": {"title": "X"}}} this yields one MediaItemTitle("E",
                // "X"); a missing "languages" key gives an empty list, and properties without a
                // title are dropped.
                return languageItemTitles == null ? 
                    new List<MediaItemTitle>() :
                    languageItemTitles.Children<JProperty>().Select(prop =>
                    {
                        string title = prop.Children().FirstOrDefault()?["title"]?.ToString() ?? null;
                        return title == null ? null : new MediaItemTitle(prop.Name, title);
                    }).Where(title => title != null).Cast<MediaItemTitle>();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// If the config has no "imageSizes" key, the payload is null but the result still counts
        /// as a success.
        /// </summary>
        public async Task<IHttpRequestResult<ImageSizes>> GetImageSizesAsync()
        {
            var uri = new Uri(ConfigUri);

            return await FetchAsync(uri, async response =>
            {
                var responseJson = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));   
                var imageSizesToken = responseJson["imageSizes"];
                if (imageSizesToken == null) return null;
                return JsonConvert.DeserializeObject<ImageSizes>(imageSizesToken.ToString());
            }).ConfigureAwait(false);
        }

        #region Helper Functions
        /// <summary>
        /// Every exception, whether from sending, from the handler, or from the signature, schema
        /// and data checks, becomes an error result tagged with the request URI.
        /// </summary>
        private async Task<IHttpRequestResult<TPayload>> FetchAsync<TPayload>(HttpRequestMessage request, Func<HttpResponseMessage, Task<TPayload>> handler)
        {
            try
            {
                var httpResponse = await _httpClient.SendAsync(request).ConfigureAwait(false);

                if (!httpResponse.IsSuccessStatusCode)
                    return HttpRequestResult.FromError<TPayload>(request.RequestUri, HttpRequestError.FromStatus(httpResponse.StatusCode));

                var payload = await handler(httpResponse).ConfigureAwait(false);
                return HttpRequestResult.FromSuccess(request.RequestUri, payload);
            }
            catch (Exception ex)
            {
                return HttpRequestResult.FromError<TPayload>(request.RequestUri, HttpRequestError.FromException(ex));
            }
        }

        /// <summary>
        /// Shorthand for a plain GET to the given URI.
        /// </summary>
        private Task<IHttpRequestResult<T>> FetchAsync<T>(Uri uri, Func<HttpResponseMessage, Task<T>> handler)
        {
            return FetchAsync(new HttpRequestMessage(HttpMethod.Get, uri), handler);
        }

        /// <summary>
        /// The whole body is read into one string because it is scanned twice: once by the
        /// signature validator and once by the JSON reader.
        /// </summary>
        private async Task<T> ParseZippedResponseAsync<T>(string assetName, HttpResponseMessage response, ResultBuilder<T> resultBuilder)
        {
            int? nullableSchemaVersion = null;
            bool signatureFound = false;

            string catalogJson;

            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var gzippedStream = new GZipStream(stream, CompressionMode.Decompress))
            using (var rawDataReader = new StreamReader(gzippedStream))
            {
                catalogJson = rawDataReader.ReadToEnd();


                // The validator receives the UTF-8 bytes of the decoded text together with the
                // asset name; parsing starts only after it accepts them.
                using (var verifiedCatalogStream = new MemoryStream(Encoding.UTF8.GetBytes(catalogJson)))
                {
                    // Only deserialize the JSON if it passes validation
                    if (!_signatureValidator.IsSignatureValid(verifiedCatalogStream, assetName))
                    {
                        throw new InvalidDigitalSignatureException("Invalid digital signature for " + assetName);
                    }

                    // Some of the NAS JSON assets have multiple JSON objects in a single file, hence the JsonTextReader
                    using (var verifiedJsonReader = new JsonTextReader(new StringReader(catalogJson)) { SupportMultipleContent = true })
                    {
                        var serializer = new JsonSerializer();

                        while (verifiedJsonReader.Read())
                        {
                            // Objects that lack either "type" or "o" are skipped without error.
                            if (serializer.Deserialize<JObject>(verifiedJsonReader) is var jObject
                                && jObject?["type"] is var jType
                                && jObject?["o"] is var jData
                                && jType != null
                                && jData != null)
                            {
                                switch (jType.ToString())
                                {
                                    case CatalogSchemaVersionType:
                                        // A payload that is not an integer throws FormatException,
                                        // which FetchAsync turns into an error result; if the
                                        // version appears twice, the last one wins.
                                        nullableSchemaVersion = int.Parse(jData.ToString());
                                        break;
                                    case SignatureType:
                                        // Only the presence of a signature object is recorded
                                        // here; the cryptographic check was already done on the
                                        // whole text above.
                                        signatureFound = true;
                                        break;
                                    default:
                                        resultBuilder.Process(jType.ToString(), jData);
                                        break;
                                }
                            }
                        }

                        // This is an early warning indicator of tampered data: if the data hasn't been signed, something's just wrong
                        if (!signatureFound)
                        {
                            throw new UnverifiedDataException("Retrieved data contained no signature");
                        }

                        // Version mismatches are likely the result of upgrading an app without upgrading the DB
                        if (nullableSchemaVersion == null || ((int)nullableSchemaVersion) != SchemaVersion)
                        {
                            throw new UnsupportedSchemaException($"Expected a schema version of {SchemaVersion}, but received {nullableSchemaVersion}");
                        }

                        // Build is reached only after both checks pass, so builder output is never
                        // returned for unsigned or version-mismatched data.
                        return resultBuilder.Build();
                    }
                }
            }
        }
        #endregion

        #region Nested Types
        /// <summary>
        /// Process is called for each tagged object in file order, except for the version and
        /// signature objects; Build is called once at the end.
        /// </summary>
        private abstract class ResultBuilder<T>
        {
            internal abstract T Build();
            internal abstract void Process(string type, JToken jToken);
        }

        private sealed class LanguageCatalogResponseBuilder : ResultBuilder<LanguageData>
        {
            private readonly string _languageSymbol;
            private readonly List<Category> categories = new List<Category>();
            private readonly List<MediaItem> mediaItems = new List<MediaItem>();
            /// <summary>
            /// Stays null until a "language" object arrives; a later one replaces an earlier one.
            /// </summary>
            private Language nullableLanguage;

            internal LanguageCatalogResponseBuilder(string languageSymbol)
            {
                _languageSymbol = languageSymbol;
            }

            /// <summary>
            /// Throws IncompleteDataException when no language object was seen, even if categories
            /// or media items were collected.
            /// </summary>
            internal override LanguageData Build()
            {
                return nullableLanguage is Language language
                    ? new LanguageData(language, categories, mediaItems)
                    : throw new IncompleteDataException($"Data retrieved from Mediator for language {_languageSymbol} did not contain needed data.");
            }

            internal override void Process(string type, JToken jToken)
            {
                // A payload that deserializes to null is ignored, as is any type other than the
                // three handled here.
                if (type == CategoryType && JsonConvert.DeserializeObject<Category>(jToken.ToString()) is Category category)
                {
                    categories.Add(category);
                }
                else if (type == MediaItemType && JsonConvert.DeserializeObject<MediaItem>(jToken.ToString()) is MediaItem mediaItem)
                {
                    mediaItems.Add(mediaItem);
                }
                else if (type == LanguageType)
                {
                    nullableLanguage = JsonConvert.DeserializeObject<Language>(jToken.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the list of available language catalogs, joining the arrays from every
        /// "languages" object in the stream.
        /// </summary>
        private sealed class AvailableLanguageCatalogsBuilder : ResultBuilder<IEnumerable<ILanguageDataLocator>>
        {
            private readonly List<LanguageDataLocator> _languageCatalogs = new List<LanguageDataLocator>();

            internal override IEnumerable<ILanguageDataLocator> Build()
            {
                return _languageCatalogs;
            }

            internal override void Process(string type, JToken jToken)
            {
                if (type != LanguageCatalogsType) return;
                // The payload must be a JSON array; anything else makes JArray.Parse throw, which
                // ends up as an error result.
                var languageCatalogs = JArray.Parse(jToken.ToString()).ToObject<List<LanguageDataLocator>>();
                if (languageCatalogs != null)
                {
                    _languageCatalogs.AddRange(languageCatalogs);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Thrown when the validator rejects an asset; the two public exceptions below have internal
    /// constructors, so callers outside the assembly can catch them but not create them.
    /// </summary>
    [Serializable]
    class InvalidDigitalSignatureException : Exception
    {
        public InvalidDigitalSignatureException(string message) : base(message) { }
    }

    public sealed class UnsupportedSchemaException : Exception
    {
        internal UnsupportedSchemaException(string message) : base(message) { }
    }

    public sealed class UnverifiedDataException : Exception
    {
        internal UnverifiedDataException(string message) : base(message) { }
    }
}

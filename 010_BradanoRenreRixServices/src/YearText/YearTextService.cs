/*
 * Gets a year's text for a language from the online library and keeps the last good answer in
 * settings, so it can be used offline. GetYearTextAsync first tries the network through
 * QueryWolForYearTextAsync. If that succeeds, it saves the year and the text under a per-language
 * settings key. If it fails, it reads that saved entry back and uses it only when the saved year
 * matches the one asked for. The query tries up to three requests in turn, each run through the
 * gatekeeper, and strips anchor tags from the text it finds.
 */
namespace Bradano.RenreRix.Services.YearText
{
    using System;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Plugin.Settings.Abstractions;

    using Bradano.Meps.MepsUnit.Entity;
    using Bradano.Meps.XPlat.Core.Gatekeeper;
    using Bradano.Meps.XPlat.Http;
    using Bradano.RenreRix.Core.Settings;
    using Bradano.RenreRix.Services.DataTransfer.Language;

    /// <summary>
    /// Provides year text for a given year and language.
    /// </summary>
    public class YearTextService : IYearTextService, IGatekeeperClient
    {
        /// <summary>
        /// Joined with the language symbol to form the settings key, so each language keeps one
        /// saved entry, and fetching a new year overwrites the old one.
        /// </summary>
        internal const string YearTextSettingPrefix = "year_text_";
        private const string WolPrefix = "https://online-library.example";
        private const string ContentKey = "content";
        private const string JsonUrlField = "jsonUrl";
        private const string YearKey = "year";
        private const string TextKey = "text";
        private const string OfflineModeGateLocked = "offline_mode_gate_locked";

        /// <summary>
        /// Removes opening anchor tags with any attributes and their closing tags while keeping the
        /// text between them: &lt;a href="x"&gt;Ps 1:1&lt;/a&gt; becomes Ps 1:1.
        /// </summary>
        private static readonly Regex YearTextRegex = new Regex("(<a[^>]*>|</a>)");

        private readonly HttpClient _httpClient;
        private readonly ISettings _settings;

        /// <summary>
        /// Initializes an instance of the <see cref="YearTextService"/> with an <see cref="HttpClient"/> and <see cref="ISettings"/> instance.
        /// </summary>
        public YearTextService(HttpClient httpClient, ISettings appSettings)
        {
            this._httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            this._settings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        }

        /// <summary>
        /// Returns the year text for the given year and language symbol.
        /// </summary>
        public async Task<YearText> GetYearTextAsync(int year, Language language)
        {
            var lang = new LanguageDto(language);
            var settingKey = YearTextSettingPrefix + language.Symbol;

            var yearText = await this.QueryWolForYearTextAsync(year, language.Symbol).ConfigureAwait(false);

            if (yearText == null)
            {
                // Reached when every network attempt fails or gives no content. No saved entry
                // means there is nothing to fall back on, so the method returns null.
                var savedYearText = this._settings.GetValueOrDefaultSafely<string>(settingKey, null);
                if (!string.IsNullOrEmpty(savedYearText))
                {
                    // The saved entry has the shape {"year":"<year>","text":"..."}, written by the
                    // branch below; the year is stored as a string and parsed back for comparison.
                    var jObj = JObject.Parse(savedYearText);
                    var jsonYear = jObj?[YearKey]?.ToString();

                    // A saved text is used only if it was stored for the same year that was asked
                    // for.
                    if (!string.IsNullOrEmpty(jsonYear) && year == int.Parse(jsonYear))
                    {
                        yearText = jObj[TextKey]?.ToString();
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Stores the year next to the text so that a later offline call can tell whether
                // the saved text is still for the year it wants.
                var jObj = new JObject();
                jObj.Add(YearKey, year.ToString());
                jObj.Add(TextKey, yearText);
                this._settings.AddOrUpdateValue(settingKey, JsonConvert.SerializeObject(jObj));
            }

            return new YearText(yearText, lang);
        }

        /// <summary>
        /// Returns the text with anchor tags removed, or null when a request fails or no content is
        /// found. It first asks with snip=yes; if that reply has no "content", it asks again
        /// without snip. If the second reply carries a "jsonUrl", that path is appended to
        /// WolPrefix and fetched as well. Whichever reply was parsed last supplies "content".
        /// </summary>
        private async Task<string> QueryWolForYearTextAsync(int year, string languageSymbol)
        {
            var rootUriString = $"{WolPrefix}/wol/finder?docid=110{year}800&wtlocale={languageSymbol}&format=json";

            var snippedUri = new Uri(rootUriString + "&snip=yes");
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, snippedUri);
            // Each request goes through GatekeeperAsync().GetResultOrDefaultAsync with the
            // OfflineModeGateLocked gate name. A null result or one that carries an Error ends the
            // whole query with null, without trying the next step.
            var resultOrError = await this.GatekeeperAsync()
                .GetResultOrDefaultAsync(() => this._httpClient.SendAsyncEx(requestMessage), new[] { OfflineModeGateLocked })
                .ConfigureAwait(false);

            if (resultOrError == null || resultOrError.Error != null)
            {
                return null;
            }

            JObject jsonObj = null;

            var response = resultOrError.Payload;
            // A non-success status or an empty body leaves jsonObj null, and that sends the code
            // on to the unsnipped request below, just as a missing "content" does.
            if (response.IsSuccessStatusCode)
            {
                var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    // A body that is not valid JSON is treated as "no content" rather than thrown,
                    // so the fallback request still runs.
                    try
                    {
                        jsonObj = JObject.Parse(jsonString);
                    }
                    catch (JsonReaderException)
                    {
                        jsonObj = null;
                    }
                }
            }

            // Checks for the property's presence: a reply that parses but has no "content" takes
            // the unsnipped route.
            if (jsonObj?[ContentKey] == null)
            {
                var unsnippedUri = new Uri(rootUriString);
                requestMessage = new HttpRequestMessage(HttpMethod.Get, unsnippedUri);
                resultOrError = await this.GatekeeperAsync()
                    .GetResultOrDefaultAsync(() => this._httpClient.SendAsyncEx(requestMessage), new[] { OfflineModeGateLocked })
                    .ConfigureAwait(false);

                if (resultOrError == null || resultOrError.Error != null)
                {
                    return null;
                }

                response = resultOrError.Payload;
                if (response.IsSuccessStatusCode)
                {
                    var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(jsonString))
                    {
                        try
                        {
                            jsonObj = JObject.Parse(jsonString);
                        }
                        catch (JsonReaderException)
                        {
                            jsonObj = null;
                        }

                        // If the unsnipped reply has no "jsonUrl", jsonObj stays as that reply and
                        // its own "content", if any, is used at the end.
                        if (jsonObj?[JsonUrlField] != null)
                        {
                            // The jsonUrl value is treated as a path and appended directly to
                            // WolPrefix to form the absolute address of the third request.
                            rootUriString = $"{WolPrefix}{jsonObj[JsonUrlField]}";
                            var jsonUri = new Uri(rootUriString);
                            requestMessage = new HttpRequestMessage(HttpMethod.Get, jsonUri);
                            resultOrError = await this.GatekeeperAsync()
                                .GetResultOrDefaultAsync(() => this._httpClient.SendAsyncEx(requestMessage), new[] { OfflineModeGateLocked })
                                .ConfigureAwait(false);

                            if (resultOrError == null || resultOrError.Error != null)
                            {
                                return null;
                            }

                            response = resultOrError.Payload;
                            // If this third reply has a non-success status or an empty body,
                            // jsonObj is left as the unsnipped reply, which carried the jsonUrl.
                            if (response.IsSuccessStatusCode)
                            {
                                jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (!string.IsNullOrEmpty(jsonString))
                                {
                                    try
                                    {
                                        jsonObj = JObject.Parse(jsonString);
                                    }
                                    catch (JsonReaderException)
                                    {
                                        jsonObj = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // An empty content string is treated the same as no content and gives null, so
            // GetYearTextAsync falls back to the saved entry.
            var yearText = jsonObj?[ContentKey]?.ToString();
            return string.IsNullOrEmpty(yearText) ? null : YearTextRegex.Replace(yearText, string.Empty);
        }
    }
}

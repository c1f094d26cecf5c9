/*
 * Builds a client over a local store file and a remote HTTP store, then answers category, media
 * item and language queries through them. Category and item lookups only read the local store,
 * while the language lists ask the remote store first and fall back to local data when no payload
 * comes back. The availability check and the language update each fetch shared remote data once,
 * then process every requested language concurrently. Each language sends its stored ETag so the
 * remote side can answer NotModified, which maps to an up-to-date result instead of a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Bradano.Meps.Mediator.Data;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.Mediator.LocalStore;
using Bradano.Meps.Mediator.RemoteStore;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator
{
    public static class MediatorClient
    {
        /// <summary>
        /// Base image height before scaling; with scalingFactor 1.25 the sizes become 125x125,
        /// 250x125 and 375x125.
        /// </summary>
        private const int ImageHeight = 100;
        private const int LsrWidth = 200;
        private const int PnrWidth = 300;
        public static IMediatorClient Create(HttpClient client, Func<string> getCurrentDomain, string filePath, double scalingFactor,
            ISignatureValidator signatureValidator)
        {
            // The int cast truncates, so a factor of 0.333 gives a height of 33, not 33.3.
            int scaledHeight = (int)(ImageHeight * scalingFactor);
            // The first size is square, and all three share the scaled height.
            var desiredSizes = new DesiredImageSizes(new ImageSizes.Size {Height = scaledHeight, Width = scaledHeight},
                new ImageSizes.Size {Height = scaledHeight, Width = (int)(LsrWidth * scalingFactor)},
                new ImageSizes.Size {Height = scaledHeight, Width = (int)(PnrWidth * scalingFactor)});
            var localStore = new RealmMediatorStore(filePath, "mediator.realm");
            var remoteStore = new RemoteMediatorStore(client, getCurrentDomain, signatureValidator);
            return new MediatorClientImpl(localStore, remoteStore, desiredSizes);
        }
    }
    
    internal sealed class MediatorClientImpl : IMediatorClient
    {
        private const string ConventionDayPrefix = "ConvDay";

        private readonly ILocalMediatorStore _localStore;
        private readonly IRemoteMediatorStore _remoteStore;
        private readonly DesiredImageSizes _desiredImageSizes;

        /// <summary>
        /// Maps each category enum value to the key the local store files it under. A value missing
        /// here makes GetRootCategory throw KeyNotFoundException instead of returning null.
        /// </summary>
        readonly Dictionary<Entity.CategoryType, string> _categoryKeyByType = new Dictionary<Entity.CategoryType, string>
        {
            {Entity.CategoryType.VideoOnDemand, "VideoOnDemand"},
            {Entity.CategoryType.Audio, "Audio"},
            {Entity.CategoryType.TeachingToolbox, "TeachingToolbox"},
            {Entity.CategoryType.Latest, "LatestAudioVideo"},
            {Entity.CategoryType.ConventionReleases, "ConvReleases"}
        };

        internal MediatorClientImpl(ILocalMediatorStore localStore, IRemoteMediatorStore remoteStore, DesiredImageSizes desiredImageSizes)
        {
            _localStore = localStore;
            _remoteStore = remoteStore;
            _desiredImageSizes = desiredImageSizes;
        }

        public IObservable<MediatorClientLogType> MediatorClientLogs => _localStore.MediatorClientLogs;

        /// <summary>
        /// Callers below treat a null result as "category not stored" and return empty sequences.
        /// </summary>
        public ICategory GetRootCategory(string languageSymbol, Entity.CategoryType categoryType) => 
            _localStore.GetCategory(languageSymbol, _categoryKeyByType[categoryType]);

        public IEnumerable<IMediaItem> GetConventionReleases(string languageSymbol, int conventionDay)
        {
            var conventionReleases = GetRootCategory(languageSymbol, Entity.CategoryType.ConventionReleases);
            // The day key is exact text, so day 3 matches only "ConvDay3". A missing root category
            // short-circuits to a null day through the null-conditional.
            var day = conventionReleases?.Subcategories.FirstOrDefault(c => c.Key == $"{ConventionDayPrefix}{conventionDay}");
            // Passes true because these items are convention releases and the local store is told
            // to include them.
            return day == null ? Enumerable.Empty<IMediaItem>() : GetMediaItems(day, true);
        }

        public IEnumerable<int> GetDaysWithConventionReleases(string languageSymbol)
        {
            var conventionReleases = GetRootCategory(languageSymbol, Entity.CategoryType.ConventionReleases);
            if (conventionReleases == null)
            {
                return Enumerable.Empty<int>();
            }

            // The sequence is lazy, so subcategories are read when the caller enumerates. A key
            // such as "ConvDayX" or "Other" yields null and is dropped.
            return conventionReleases.Subcategories
                .Select(c =>
                {
                    // The day number is everything after the prefix, so "ConvDay12" yields 12.
                    if (c.Key.StartsWith(ConventionDayPrefix) &&
                        int.TryParse(c.Key.Substring(ConventionDayPrefix.Length), out var dayNumber))
                    {
                        return dayNumber;
                    }

                    // Null marks a non-day key for the filter below. Cast<int> then works because
                    // a boxed int? that has a value boxes as a plain int.
                    return default(int?);
                })
                .Where(dayNumber => dayNumber.HasValue)
                .Cast<int>();
        }

        public IEnumerable<IMediaItem> GetMediaItems(ICategory category, bool allowConventionReleases) =>
            _localStore.GetMediaItems(category, allowConventionReleases);

        public ISet<ILanguage> GetLocallyAvailableLanguages() =>
            new HashSet<ILanguage>(_localStore.GetAvailableLanguages());

        public async Task<IEnumerable<string>> GetAvailableLanguagesAsync()
        {
            var result = await _remoteStore.GetAvailableLanguagesAsync().ConfigureAwait(false);
            // When the payload is null or not a locator sequence, the 'as' cast gives null and
            // local symbols are returned. The result's error is not inspected.
            return (result.Payload as IEnumerable<LanguageDataLocator>)?.Select(language => language.LanguageSymbol)
                   ?? _localStore.GetAvailableLanguages().Select(language => language.Symbol);
        }

        public async Task<IEnumerable<IMediaItemTitle>> GetAvailableLanguagesAsync(string languageAgnosticNaturalKey)
        {
            var result = await _remoteStore.GetAvailableLanguagesAsync(languageAgnosticNaturalKey).ConfigureAwait(false);
            // Without a remote payload, titles come from locally cached items, skipping any item
            // whose language symbol is null.
            return result.Payload ?? 
                   _localStore.FindMediaItemsInAllLanguages(languageAgnosticNaturalKey)
                       .Where(item => item.LanguageSymbol != null)
                       .Select(item => new MediaItemTitle(item.LanguageSymbol, item.Title));
        }

        public async Task<IContentAvailabilityPackage> GetContentAvailabilityAsync(ISet<string> languageSymbols, bool addendumForcedUpdate)
        {
            // One remote list of language locators serves every requested symbol below.
            var languageLocatorResult = await _remoteStore.GetAvailableLanguagesAsync().ConfigureAwait(false);
            // Any HTTP error on this list fails the whole package before any symbol is checked.
            if (languageLocatorResult.Error is IHttpRequestError languageLocatorError)
            {
                return ContentAvailabilityPackage.WithError(languageLocatorError);
            }

            var locators = languageLocatorResult.Payload;
            return ContentAvailabilityPackage.Create(
                new HashSet<IContentAvailability>(await Task.WhenAll(languageSymbols.Select(async (string symbol) =>
                {
                    var matchingLocator = locators.FirstOrDefault(l => l.LanguageSymbol == symbol);
                    // A symbol not in the remote list fails at once with
                    // LanguageNotAvailableException, and no availability request is made for it.
                    if (matchingLocator == null)
                    {
                        return ContentAvailability.Failure(symbol, new LanguageNotAvailableException(symbol));
                    }

                    // The local ETag is null when the language was never stored, so the remote
                    // check cannot answer NotModified for it.
                    var localLanguage = _localStore.GetLanguage(symbol);

                    var availabilityResult = await _remoteStore.IsContentAvailableAsync(matchingLocator,
                            localLanguage?.ETag, addendumForcedUpdate)
                        .ConfigureAwait(false);

                    if (availabilityResult.Error is IHttpRequestError availabilityError)
                    {
                        // NotModified means the local copy is current. Any other status becomes a
                        // failure that carries the error's exception, or else an
                        // HttpRequestException named after the status, for example "NotFound".
                        return availabilityError.StatusCode != System.Net.HttpStatusCode.NotModified
                            ? ContentAvailability.Failure(symbol, availabilityError.Exception ?? new HttpRequestException(availabilityError.StatusCode.ToString()))
                            : ContentAvailability.UpToDate(symbol);
                    }

                    // An untouched local store means new content; an existing language means an
                    // update.
                    return localLanguage == null ? ContentAvailability.NewContentFound(matchingLocator) : ContentAvailability.UpdateFound(matchingLocator);

                })).ConfigureAwait(false)));
        }

        public async Task<ISet<ILanguageUpdateResult>> UpdateLanguagesAsync(ISet<ILanguageDataLocator> locators,
                ISet<MediaAddendum> mediaAddendum, bool addendumForcedUpdate)
        {
            // Image sizes are fetched once for all languages, and defaults are used when no
            // payload arrives.
            var imageSizesResult = await _remoteStore.GetImageSizesAsync().ConfigureAwait(false);
            var imageSizes = imageSizesResult.Payload ?? ImageSizes.DefaultSizes;

            // Locators are processed concurrently, so the local store is read and written from
            // several tasks at once.
            var results = await Task.WhenAll(locators.Select(async locator =>
            {
                var symbol = locator.LanguageSymbol;
                var localLanguage = _localStore.GetLanguage(symbol);
                var remoteResult = await _remoteStore.GetLanguageAsync(locator, localLanguage?.ETag, addendumForcedUpdate).ConfigureAwait(false);

                if (remoteResult.Error is IHttpRequestError remoteError)
                {
                    // On any remote error, including NotModified, the addendum is still applied to
                    // the stored language when a forced update was requested.
                    if (addendumForcedUpdate)
                    {
                        _localStore.ApplyAddendum(symbol, mediaAddendum);
                    }
                    return remoteError.StatusCode != System.Net.HttpStatusCode.NotModified
                        ? LanguageUpdateResult.Failure(symbol, remoteError.Exception ?? new HttpRequestException(remoteError.StatusCode.ToString()))
                        : LanguageUpdateResult.UpToDate(symbol);
                }

                try
                {
                    // A successful response with no payload is routed into the catch below, so it
                    // becomes a failure and the addendum is still applied.
                    if (remoteResult.Payload == null)
                    {
                        throw new ArgumentNullException(nameof(remoteResult.Payload));
                    }

                    // Stores the language using both the server's image sizes and the scaled sizes
                    // chosen in Create.
                    _localStore.PersistLanguageData(remoteResult.Payload, imageSizes, _desiredImageSizes, mediaAddendum);
                    return LanguageUpdateResult.Success(symbol);
                }
                catch (Exception ex)
                {
                    // Unlike the error path above, the addendum is applied here whether or not the
                    // update was forced.
                    _localStore.ApplyAddendum(symbol, mediaAddendum);
                    return LanguageUpdateResult.Failure(symbol, ex);
                }

            })).ConfigureAwait(false);

            return new HashSet<ILanguageUpdateResult>(results);
        }

        public IMediaItem FindLocalItemInAnyCachedLanguage(string languageAgnosticNaturalKey) =>
            _localStore.FindMediaItemsInAllLanguages(languageAgnosticNaturalKey).FirstOrDefault();

        public IMediaItem FindLocalMediaItem(string languageSymbol, string languageAgnosticNaturalKey) =>
            _localStore.FindMediaItem(languageSymbol, languageAgnosticNaturalKey);

        public IMediaItem FindLocalMediaItem(MediaType mediaType, string languageSymbol, string pubSymbol, int? documentId,
            int? issueDate, int? track) => _localStore.FindMediaItem(mediaType, languageSymbol, pubSymbol, documentId, issueDate, track);

        public IMediaItem FindLocalUniversalMediaItem(MediaType mediaType, string languageSymbolForTitle, string pubSymbol, int? documentId,
            int? issueDate, int? track) => _localStore.FindUniversalMediaItem(mediaType, languageSymbolForTitle, pubSymbol, documentId, issueDate, track);
    }
}

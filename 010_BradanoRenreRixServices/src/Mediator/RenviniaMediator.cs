/*
 * Turns the app's media references (media cards, multimedia entries, mediator locations, finder
 * links) into lookups against the mediator client, and makes sure the needed language pack is
 * installed first. Each lookup goes through ResolveMediaItem or ResolveUniversalItem, which both
 * depend on ResolveLanguage. When a language is missing from the shared installed-language cache,
 * ResolveLanguage downloads it through DownloadLanguage and then queries again. Callers get
 * observables that emit one value, or null or an empty sequence when the language or item cannot
 * be found.
 */
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.RenreRix.App.Reactive;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.FinderUriGenerator.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace Bradano.RenreRix.Services.Mediator
{
    internal sealed class RenviniaMediator : IRenviniaMediator
    {
        private readonly IMediatorClient _mediator;
        private readonly IMepsUnit _mepsUnit;

        // Concurrent: the Home sections resolve their languages on several threads at once.
        private readonly IDictionary<string, ILanguage> _installedLanguages = new System.Collections.Concurrent.ConcurrentDictionary<string, ILanguage>();

        /// <summary>
        /// Either dependency may be passed in. A null argument is replaced by the instance from the
        /// global service locator, so calling this with no arguments needs that locator to be
        /// configured.
        /// </summary>
        internal RenviniaMediator(IMediatorClient mediator = null, IMepsUnit mepsUnit = null)
        {
            _mediator = mediator ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IMediatorClient>();
            _mepsUnit = mepsUnit ?? CommonServiceLocator.ServiceLocator.Current.GetInstance<IMepsUnit>();
        }

        public IObservable<ILanguage> ResolveLanguage(Language language)
            => ResolveLanguage(language.Symbol);

        /// <summary>
        /// Only content whose status is Update is downloaded. The result is true only when the
        /// first update result is Succeeded, so a missing, failed or thrown result gives false.
        /// </summary>
        public IObservable<bool> UpdateLanguage(Language language)
            => DownloadLanguage(language.Symbol, ContentAvailabilityStatus.Update)
                .Select(result => result == UpdateResult.Succeeded);

        /// <summary>
        /// A missing root category gives an empty list instead of null, so callers can always
        /// enumerate the result.
        /// </summary>
        public IReadOnlyList<ICategory> GetVideoCategories(Language language)
            => _mediator.GetRootCategory(language.Symbol, CategoryType.VideoOnDemand)?.Subcategories.ToList()
                ?? new List<ICategory>();

        /// <summary>
        /// Reads only what the mediator already holds locally and does not resolve or download the
        /// language.
        /// </summary>
        public IEnumerable<IMediaItem> GetAllLocalMedia(Language language)
        {
            var localCategory = _mediator.GetRootCategory(language.Symbol, CategoryType.Latest);
            return localCategory is null
                ? Enumerable.Empty<IMediaItem>()
                : _mediator.GetMediaItems(localCategory, false);
        }

        public IObservable<IMediaItem> FindMediaItem(IMediaCard mediaCard)
        {
            var mediaKey = mediaCard.MediaKey;
            // Songbook symbols never pass a document id, and a document id of 0 counts as absent.
            // For example, "sjj" with id 123 gives null, and "xyz" with id 0 also gives null.
            int? documentId = IsSongbook(mediaKey.KeySymbol) ? null :
                mediaKey.MepsDocumentId == 0 ? null : (int?)mediaKey.MepsDocumentId;
            int? issueDate = mediaKey.GetMediatorIssueDate();
            // A track of -1 means no track.
            int? track = mediaKey.Track == -1 ? null : (int?)mediaKey.Track;
            // Every media type other than video is searched as audio.
            var mediaType = mediaKey.MediaType == Bradano.RenreRix.Meps.JWMedia.MediaType.Video
                ? Bradano.Meps.Mediator.Entity.MediaType.Video : Bradano.Meps.Mediator.Entity.MediaType.Audio;

            // A language of -1 means the card has no language, so the universal lookup is used
            // instead.
            return mediaKey.MepsLanguage != -1
                ? ResolveMediaItem(_mepsUnit.GetLanguage(mediaKey.MepsLanguage), mediaType, mediaKey.KeySymbol, documentId, issueDate, track)
                : ResolveUniversalItem(mediaType, mediaKey.KeySymbol, documentId, issueDate, track);
        }

        public IObservable<IMediaItem> FindMediaItem(Multimedia multimedia)
        {
            var mediaType = multimedia.MultimediaType.MajorType == MajorMediaType.Video
                ? Bradano.Meps.Mediator.Entity.MediaType.Video : Bradano.Meps.Mediator.Entity.MediaType.Audio;
            KeySymbol? keySymbolValue = multimedia.KeySymbol;
            // The nullable wrapper values are unwrapped to plain string and int values, which the
            // mediator calls expect.
            string keySymbol = keySymbolValue.HasValue ? (string)keySymbolValue.Value : null;
            MepsDocumentId? mepsDocumentId = IsSongbook(keySymbol) ? null : (MepsDocumentId?)multimedia.MepsDocumentId;
            int? documentId = mepsDocumentId.HasValue ? (int?)(int)mepsDocumentId.Value : null;
            var issueDate = multimedia.GetMediatorIssueDate();
            TrackNumber? trackNumber = multimedia.Track;
            int? track = trackNumber.HasValue ? (int?)(int)trackNumber.Value : null;

            // A missing language index sends the lookup down the universal path, like -1 does for
            // media cards.
            return !multimedia.MepsLanguageIndex.HasValue
                ? ResolveUniversalItem(mediaType, keySymbol, documentId, issueDate, track)
                : ResolveMediaItem(_mepsUnit.GetLanguage((int)multimedia.MepsLanguageIndex.Value), mediaType, keySymbol, documentId, issueDate, track);
        }

        public IObservable<IMediaItem> FindMediaItem(MediatorLocation location)
        {
            // Locations are always searched as video, and their track is passed through without a
            // -1 check.
            int? documentId = IsSongbook(location.KeySymbol) ? null : (int?)location.MepsDocumentId;

            return !location.MepsLanguage.HasValue
                ? ResolveUniversalItem(Bradano.Meps.Mediator.Entity.MediaType.Video, location.KeySymbol, documentId, location.GetMediatorIssueDate(), (int?)location.Track)
                : ResolveMediaItem(_mepsUnit.GetLanguage((int)location.MepsLanguage.Value), Bradano.Meps.Mediator.Entity.MediaType.Video, location.KeySymbol, documentId, location.GetMediatorIssueDate(), (int?)location.Track);
        }

        public IObservable<IMediaItem> FindMediaItem(FinderLinkData data)
        {
            var lank = data.LanguageAgnosticNaturalKey;
            // Without a language-agnostic key nothing can be matched, so a single null is emitted.
            if (lank is null)
                return Observable.Return<IMediaItem>(null);

            var langSymbol = data.LanguageSymbol;
            // With no language symbol, the first language the mediator reports as available is
            // searched. If that list is empty, Where filters out the value and DefaultIfEmpty
            // emits null.
            if (langSymbol is null)
                return Observable.FromAsync(() => _mediator.GetAvailableLanguagesAsync())
                        .Where(univLanguages => univLanguages.Any())
                        .Select(univLanguages => univLanguages.FirstOrDefault())
                        .Select(language => _mediator.FindLocalMediaItem(language!, lank))
                        .DefaultIfEmpty();

            // Only sign languages are resolved here. An unknown symbol or a spoken language emits
            // null without downloading anything.
            if (!(_mepsUnit.GetLanguage(langSymbol)?.IsSignLanguage ?? false))
                return Observable.Return<IMediaItem>(null);

            // ResolveLanguage may download the pack first. The search uses the original symbol,
            // and a null language pack ends as a single null.
            return ResolveLanguage(langSymbol)
                        .Where(lang => lang is object)
                        .Select(languagePack => _mediator.FindLocalMediaItem(langSymbol, lank))
                        .DefaultIfEmpty();
        }

        /// <summary>
        /// If the language cannot be resolved, Where leaves nothing and DefaultIfEmpty emits an
        /// empty sequence. The other convention and toolbox queries below follow the same pattern.
        /// </summary>
        public IObservable<IEnumerable<IMediaItem>> GetConventionReleases(Language language, int day)
            => ResolveLanguage(language)
                .Where(lang => lang is object)
                .Select(languagePack => _mediator.GetConventionReleases(language.Symbol, day))
                .DefaultIfEmpty(Enumerable.Empty<IMediaItem>());

        public IObservable<IEnumerable<int>> GetConventionReleaseDays(Language language)
            => ResolveLanguage(language)
                .Where(lang => lang is object)
                .Select(languagePack => _mediator.GetDaysWithConventionReleases(language.Symbol))
                .DefaultIfEmpty(Enumerable.Empty<int>());

        public IObservable<IEnumerable<IMediaItem>> GetTeachingToolbox(Language language)
            => ResolveLanguage(language)
                .Where(lang => lang is object)
                .Select(languagePack => _mediator.GetRootCategory(language.Symbol, CategoryType.TeachingToolbox))
                .Select(teachingToolboxCategory => teachingToolboxCategory is null
                    ? Enumerable.Empty<IMediaItem>()
                    : _mediator.GetMediaItems(teachingToolboxCategory, false))
                .DefaultIfEmpty(Enumerable.Empty<IMediaItem>());

        /// <summary>
        /// The newest items come first, ordered by FirstPublished in descending order.
        /// </summary>
        public IObservable<IEnumerable<IMediaItem>> GetNewMedia(Language language)
            => ResolveLanguage(language)
                .Where(lang => lang is object)
                .Select(languagePack => _mediator.GetRootCategory(language.Symbol, CategoryType.Latest))
                .Select(latestItems =>
                {
                    var databaseItems = latestItems is null ? Enumerable.Empty<IMediaItem>() : _mediator.GetMediaItems(latestItems, false);

                    // Sort by date first
                    return databaseItems.OrderByDescending(mediatorItem => mediatorItem.FirstPublished);
                })
                .DefaultIfEmpty<IEnumerable<IMediaItem>>(Enumerable.Empty<IMediaItem>());

        #region Helpers

        /// <summary>
        /// Checks the cache first, then refreshes it from the mediator's locally available
        /// languages, and downloads the pack only when both checks miss.
        /// </summary>
        private IObservable<ILanguage> ResolveLanguage(string languageSymbol)
        {
            ILanguage FindInstalledLanguage()
            {
                if (_installedLanguages.TryGetValue(languageSymbol, out var installed))
                    return installed;

                // Check again, in case it was installed in the meantime
                foreach (var installedLanguage in _mediator.GetLocallyAvailableLanguages())
                    _installedLanguages[installedLanguage.Symbol] = installedLanguage;

                // The refresh only adds or overwrites entries and never removes them, so a
                // language stays cached for the life of this instance.
                return _installedLanguages.TryGetValue(languageSymbol, out installed) ? installed : null;
            }

            var language = FindInstalledLanguage();
            if (language is null)
            {
                // Only content with status New is requested. A Failed result emits nothing and
                // becomes null through DefaultIfEmpty. A non-failed download whose language still
                // cannot be found also ends as null.
                return DownloadLanguage(languageSymbol, ContentAvailabilityStatus.New)
                    .Where(result => result != UpdateResult.Failed)
                    // Query again
                    .Select(_ => FindInstalledLanguage())
                    .DefaultIfEmpty();
            }

            return Observable.Return(language);
        }

        /// <summary>
        /// The availability query and the update both run inside the gatekeeper call with the
        /// "offline_mode_gate_locked" key. Contents are kept only when their status is one of the
        /// given statuses. When there are no availability contents, an empty locator set is still
        /// passed to UpdateLanguagesAsync. Any exception is caught and replaced by an empty result
        /// set. Only the first update result counts, and a null or empty result maps to Failed.
        /// </summary>
        private IObservable<UpdateResult> DownloadLanguage(string languageSymbol, params ContentAvailabilityStatus[] availabilityStatus)
            => Observable.FromAsync(() => GatekeeperClientExtensions.GatekeeperAsync(null)
                    .GetResultOrDefaultAsync(() => Observable.FromAsync(() => _mediator
                        .GetContentAvailabilityAsync(new HashSet<string>{ languageSymbol }, false))
                        .Select(availability => availability.AvailableContents)
                        .OfNonnullType<ISet<IContentAvailability>>()
                        .Select(contents => contents.Where(content => availabilityStatus.Contains(content.ContentStatus))
                                                    .Select(content => content.Locator))
                        .DefaultIfEmpty(Enumerable.Empty<ILanguageDataLocator>())
                        .Select(locators => new HashSet<ILanguageDataLocator>(locators))
                        .SelectMany(locators => _mediator.UpdateLanguagesAsync(locators, new HashSet<MediaAddendum>(), false).ToObservable())
                    .ToTask(), new[] { "offline_mode_gate_locked" }))
                .Catch(Observable.Return(new HashSet<ILanguageUpdateResult>()))
                .Select(results => results?.FirstOrDefault()?.Result ?? UpdateResult.Failed);

        /// <summary>
        /// The language comes from the current UI culture. It is downloaded only when no language
        /// at all is installed; otherwise its symbol is returned without checking that this
        /// particular language is installed.
        /// </summary>
        private IObservable<string?> ResolveLanguageForUnivs()
        {
            var univLanguage = _mepsUnit.GetBestUiLanguage(System.Globalization.CultureInfo.CurrentUICulture);
            if (!_mediator.GetLocallyAvailableLanguages().Any())
                return ResolveLanguage(univLanguage).Select(language => language?.Symbol);

            return Observable.Return(univLanguage.Symbol);
        }

        /// <summary>
        /// The search uses the resolved pack's symbol. If the language cannot be resolved, a single
        /// null is emitted.
        /// </summary>
        private IObservable<IMediaItem> ResolveMediaItem(Language language, Bradano.Meps.Mediator.Entity.MediaType mediaType, string pubSymbol, int? documentId, int? issueDate, int? track)
            => ResolveLanguage(language)
                .Where(lang => lang is object)
                .Select(languagePack => _mediator.FindLocalMediaItem(mediaType, languagePack.Symbol, pubSymbol, documentId, issueDate, track))
                .DefaultIfEmpty();

        /// <summary>
        /// Tries to match a universal even when no parent language was found
        /// </summary>
        private IObservable<IMediaItem> ResolveUniversalItem(Bradano.Meps.Mediator.Entity.MediaType mediaType, string pubSymbol, int? documentId, int? issueDate, int? track) 
            => ResolveLanguageForUnivs()
                .Where(lang => lang is object)
                .Select(displayLangSymbol => _mediator.FindLocalUniversalMediaItem(mediaType, displayLangSymbol, pubSymbol, documentId, issueDate, track))
                .DefaultIfEmpty();

        /// <summary>
        /// The match is exact and case-sensitive, so a null symbol is never treated as a songbook.
        /// </summary>
        private bool IsSongbook(string keySymbol)
            => new[] { "sjj", "snnw", "sn" }.Contains(keySymbol);

        #endregion
    }
}

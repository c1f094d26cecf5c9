/*
 * Builds a library view that merges catalog entries with locally downloaded publication and media
 * cards, and answers filter, sort and lookup queries over that view. Most queries fetch the
 * catalog from the catalog service and the cards from the publication or media collection. They
 * pass both to the private generic AssembleLibraryItems, which pairs entries by key and decides
 * which unmatched entries survive. The full local view and the language lists are cached per item
 * type in fields, each guarded by its own lock. The constructor subscribes to catalog-update and
 * installation events that null those caches, so the next call rebuilds them from the collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Validation;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Metrics;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using ICatalog = Bradano.RenreRix.Meps.Catalog.ICatalog;
using JWMedia_IMediaCollection = Bradano.RenreRix.Meps.JWMedia.IMediaCollection;
using JWPub_IPublicationCollection = Bradano.RenreRix.Meps.JWPub.IPublicationCollection;
using MepsUnit_IMepsUnit = Bradano.RenreRix.Meps.Unit.IMepsUnit;
using Metrics_IPopularityContest = Bradano.RenreRix.Meps.Metrics.IPopularityContest;
using Unit_PublicationType = Bradano.RenreRix.Meps.Unit.PublicationType;

namespace Bradano.RenreRix.Services.Library
{
    /// <summary>
    /// Most public methods also work when GetCatalogAsync returns null. Depending on the method,
    /// they then fall back to local cards only, to an empty list, or to null, as noted on each
    /// method.
    /// </summary>
    public class LibraryItemService : ILibraryItemService
    {
        /// <summary>
        /// Width of the what's-new window used by GetNewestLibraryItemsAsync. Only the month and
        /// year of the date this many days before now are passed to the catalog; the day of that
        /// cutoff is not used.
        /// </summary>
        private const int NumberOfDaysForWhatsNew = 45;

        /// <summary>
        /// Sentinel for a limit with no cap. The limit parameters below default to the literal -1,
        /// which equals this value.
        /// </summary>
        private const int Unlimited = -1;

        #region Private Fields

        private readonly ICatalogService _catalogService;
        private readonly JWPub_IPublicationCollection _publicationCollection;
        private readonly JWMedia_IMediaCollection _mediaCollection;
        private readonly Metrics_IPopularityContest _popularityContest;
        private readonly MepsUnit_IMepsUnit _mepsUnit;
        /// <summary>
        /// Preferred order of publication types. It is built on first use and then shared by every
        /// GetAvailablePublicationTypesAsync call on this instance.
        /// </summary>
        private readonly Lazy<List<Unit_PublicationType>> _publicationTypeSortOrder;
        /// <summary>
        /// Cache of the combined local view (publications and media) built by
        /// GetLocalLibraryItemsAsync&lt;ILibraryItem&gt;. Null means it was never loaded or was
        /// cleared by a catalog update or an install or uninstall event.
        /// </summary>
        private IReadOnlyList<ILibraryItem> _cachedLocalLibraryItems;
        /// <summary>
        /// Typed counterparts of the combined cache, filled only when GetLocalLibraryItemsAsync is
        /// called with exactly that item interface.
        /// </summary>
        private IReadOnlyList<ILibraryPublicationItem> _cachedLocalLibraryPublicationItems;
        private IReadOnlyList<ILibraryMediaItem> _cachedLocalLibraryMediaItems;
        /// <summary>
        /// Language caches; null means the next call rebuilds from the catalog and the local items.
        /// When the catalog is missing, the empty result is not stored, so those calls try again
        /// next time.
        /// </summary>
        private IReadOnlyList<Language> _cachedPublicationLanguages;
        private IReadOnlyList<Language> _cachedMediaLanguages;
        private IReadOnlyList<Language> _cachedAllLanguages;

        #endregion Private Fields

        #region Locker Objects

        /// <summary>
        /// Each cache field has its own lock object, so reading one cache never waits on a write to
        /// another. The locks guard only the field reads and writes, not the asynchronous rebuilds
        /// between them.
        /// </summary>
        private static readonly object LocalPubItemCacheLocker = new object();
        private static readonly object LocalMediaItemCacheLocker = new object();
        private static readonly object LocalItemCacheLocker = new object();
        private static readonly object AllLanguageCacheLocker = new object();
        private static readonly object PubLanguageCacheLocker = new object();
        private static readonly object MediaLanguageCacheLocker = new object();

        #endregion Locker Objects

        #region Constructor

        /// <summary>
        /// Every dependency is optional: a null argument is resolved from the global
        /// ServiceLocator, which must then be configured. The installation service is used only to
        /// subscribe to its updates and is not kept in a field.
        /// </summary>
        public LibraryItemService(
            ICatalogService catalogService = null,
            JWPub_IPublicationCollection pubCollection = null,
            JWMedia_IMediaCollection mediaCollection = null,
            Metrics_IPopularityContest popularityContest = null,
            MepsUnit_IMepsUnit mepsUnit = null,
            ILibraryInstallationService libraryInstallationService = null)
        {
            _catalogService = catalogService ?? ServiceLocator.Current.GetInstance<ICatalogService>();
            _publicationCollection = pubCollection ?? ServiceLocator.Current.GetInstance<JWPub_IPublicationCollection>();
            _mediaCollection = mediaCollection ?? ServiceLocator.Current.GetInstance<JWMedia_IMediaCollection>();
            _popularityContest = popularityContest ?? ServiceLocator.Current.GetInstance<Metrics_IPopularityContest>();
            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<MepsUnit_IMepsUnit>();

            // Only updates that report true invalidate state. Both the language lists and the
            // local item caches are cleared, because both were built from the previous catalog.
            _catalogService.CatalogUpdated.Where(updated => updated).Subscribe(_ =>
            {
                ClearLanguageCaches();
                ClearLocalLibraryItemCaches();
            });

            libraryInstallationService = libraryInstallationService ?? ServiceLocator.Current.GetInstance<ILibraryInstallationService>();

            // Installs and uninstalls change which cards exist locally, so only the local item
            // caches are cleared. Other installation statuses are filtered out and cause no work.
            libraryInstallationService.InstallationStatusUpdates.Where(update =>
                                                            update.Status == InstallationStatus.Installed ||
                                                            update.Status == InstallationStatus.Uninstalled)
                                                    .Subscribe(_ =>
            {
                ClearLocalLibraryItemCaches();
            });

            // Lazy defers building the list until GetPreferredPublicationTypeOrder first reads
            // Value. Lazy's default thread-safety mode builds it once even when first reads happen
            // concurrently.
            _publicationTypeSortOrder =
                new Lazy<List<Unit_PublicationType>>(() =>
                {
                    // Preferred ordering for specific publication types.
                    // Publication types which aren't defined here appear at the end by default.
                    return new List<Unit_PublicationType>
                    {
                        Unit_PublicationType.Bible,
                        Unit_PublicationType.BradanoPublicStudy,
                        Unit_PublicationType.StudyEdition,
                        Unit_PublicationType.ManualForCircuitOverseers_Magazine,
                        Unit_PublicationType.ManualForCircuitOverseersBradanoStudy,
                        Unit_PublicationType.MinisterialTraining,
                        Unit_PublicationType.Insight,
                        Unit_PublicationType.BookForTheGreatGatheringFor2023,
                        Unit_PublicationType.ThisIsLife,
                        Unit_PublicationType.Enjoy,
                        Unit_PublicationType.Luka1,
                        Unit_PublicationType.Audio,
                        Unit_PublicationType.VideoOnDemand,
                        Unit_PublicationType.Luka2,
                        Unit_PublicationType.KylaEnsimmaeinenV,
                        Unit_PublicationType.Prepare,
                        Unit_PublicationType.KylaEnsimmainenVi,
                        Unit_PublicationType.KylaEnsimmainenIv,
                        Unit_PublicationType.Meleti,
                        Unit_PublicationType.Livro,
                        Unit_PublicationType.WhatDoesTheBibleRealyTeach,
                        Unit_PublicationType.YoungPeopleAskPartiii,
                        Unit_PublicationType.PoEntender,
                        Unit_PublicationType.Youthspeakout,
                        Unit_PublicationType.Revise,
                        Unit_PublicationType.Mwb,
                        Unit_PublicationType.Km,
                        Unit_PublicationType.Rakasta,
                        Unit_PublicationType.WhatAMeetingsAboutPartii,
                        Unit_PublicationType.Kingdom,
                        Unit_PublicationType.SeekingGodsLeadingPartii,
                        Unit_PublicationType.Unspecified
                    };
                }
            );
        }

        #endregion Constructor

        #region ILibraryItemService Interface

        #region Filter support (mass)

        /// <summary>
        /// Returns every language offered by the catalog or found among local non-Bible items. The
        /// result is cached until the next catalog update.
        /// </summary>
        public async Task<IReadOnlyList<Language>> GetAvailableLanguagesAsync()
        {
            // Fast path: a cached list is returned without touching the catalog. The lock is
            // released before the awaits below, so two concurrent callers can both rebuild, and
            // the later assignment wins.
            lock (AllLanguageCacheLocker)
            {
                if (_cachedAllLanguages != null)
                {
                    return _cachedAllLanguages;
                }
            }

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);

            // Bible is not supported on languages other than the app's default language.
            // However, catalog items occasionally include publications other than the
            // Bible which don't match local items.  So we ignore Bibles from the cataloged
            // items.
            if (catalog != null)
            {
                var catalogedLanguages = catalog.GetAvailableLanguages();

                // GetLocalLibraryItemsAsync may fetch the catalog a second time. It also fills the
                // local item cache as a side effect.
                var localItems = (await GetLocalLibraryItemsAsync<ILibraryItem>().ConfigureAwait(false))
                                        .Ignore(PublicationType.Bible);

                var localLanguages = localItems.Select(item => item.MepsLanguage);

                // Union keeps first-seen order and drops duplicates. For example, catalog ids [1,
                // 2] and local ids [2, 5] yield [1, 2, 5].
                var languageIds = catalogedLanguages.Union(localLanguages).ToList();

                // Each id is resolved to a Language through the unit service, one lookup per id.
                var allLanguages = languageIds.Select(lang => _mepsUnit.GetLanguage(lang)).ToList();

                lock (AllLanguageCacheLocker)
                {
                    _cachedAllLanguages = allLanguages;
                }

                return allLanguages;
            }

            // Without a catalog, the empty list is returned but not cached, and local items are
            // not consulted. A later call can succeed once the catalog loads.
            return new List<Language>();
        }

        /// <summary>
        /// Same flow as GetAvailableLanguagesAsync, restricted to the catalog's publication
        /// languages and to local publication items. It uses its own cache slot and lock.
        /// </summary>
        public async Task<IReadOnlyList<Language>> GetAvailablePublicationLanguagesAsync()
        {
            lock (PubLanguageCacheLocker)
            {
                if (_cachedPublicationLanguages != null)
                {
                    return _cachedPublicationLanguages;
                }
            }

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);

            // Bible is not supported on languages other than the app's default language.
            // However, catalog items occasionally include publications other than the
            // Bible which don't match local items.  So we ignore Bibles from the cataloged
            // items.
            if (catalog != null)
            {
                var catalogedLanguages = catalog.GetAvailablePublicationLanguages();

                var localItems = (await GetLocalLibraryItemsAsync<ILibraryPublicationItem>().ConfigureAwait(false))
                                        .Ignore(PublicationType.Bible);

                var localLanguages = localItems.Select(item => item.MepsLanguage);

                var languageIds = catalogedLanguages.Union(localLanguages).ToList();

                var publicationLanguages = languageIds.Select(lang => _mepsUnit.GetLanguage(lang)).ToList();

                lock (PubLanguageCacheLocker)
                {
                    _cachedPublicationLanguages = publicationLanguages;
                }

                return publicationLanguages;
            }

            return new List<Language>();
        }

        /// <summary>
        /// Same flow for media: catalog media languages are unioned with the languages of local
        /// media items. No Bible exclusion is applied here because only media items are read.
        /// </summary>
        public async Task<IReadOnlyList<Language>> GetAvailableMediaLanguagesAsync()
        {
            lock (MediaLanguageCacheLocker)
            {
                if (_cachedMediaLanguages != null)
                {
                    return _cachedMediaLanguages;
                }
            }

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            if (catalog != null)
            {
                var catalogedLanguages = catalog.GetAvailableMediaLanguages();
                var localItems = await GetLocalLibraryItemsAsync<ILibraryMediaItem>().ConfigureAwait(false);
                var localLanguages = localItems.Select(item => item.MepsLanguage);


                var languageIds = catalogedLanguages.Union(localLanguages).ToList();

                var mediaLanguages = languageIds.Select(lang => _mepsUnit.GetLanguage(lang)).ToList();

                lock (MediaLanguageCacheLocker)
                {
                    _cachedMediaLanguages = mediaLanguages;
                }

                return mediaLanguages;
            }

            return new List<Language>();
        }

        /// <summary>
        /// Returns the union of catalog and local publication types for one language, minus Bible,
        /// ordered by the preferred list. The result is not cached.
        /// </summary>
        public async Task<IReadOnlyList<PublicationType>> GetAvailablePublicationTypesAsync(LanguageId mepsLanguage)
        {
            // Starts empty, so a missing catalog still yields the local types.
            var pubTypes = new List<PublicationType>();

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);

            if (catalog != null)
            {
                pubTypes = catalog.GetAvailablePublicationTypes(mepsLanguage);
            }

            // Local types are read for the same language whether or not a catalog exists.
            var localPubTypes = await GetLocalPublicationTypesAsync(mepsLanguage).ConfigureAwait(false);

            // Join the types and remove any duplicates or unwanted publication types.
            pubTypes = pubTypes.Union(localPubTypes).ToList();
            // List.Remove drops only the first Bible entry. Union has already made the entries
            // unique, so that is the only one.
            pubTypes.Remove(PublicationType.Bible);

            var preferredPublicationTypeOrder = GetPreferredPublicationTypeOrder();

            // OrderBy sorts by each type's position in the preferred list. The sort is stable, so
            // types with equal keys keep their order from the union, with catalog types before
            // local-only ones.
            return pubTypes.OrderBy(pt => preferredPublicationTypeOrder.IndexOf(pt)).ToList();
        }

        /// <summary>
        /// Gets the dates of library items available for the specified language
        /// and publication type.
        /// </summary>
        /// <param name="mepsLanguage">The MEPS language to use.</param>
        /// <param name="publicationType">The publication type being filtered.</param>
        /// <returns>All available publication years for the specified filter.</returns>
        public async Task<IReadOnlyList<int>> GetAvailableYearsAsync(LanguageId mepsLanguage, PublicationType publicationType)
        {
            // Throws for a null type before any collection or catalog call.
            Requires.NotNull(publicationType, nameof(publicationType));

            // Local years are read first, so that without a catalog the result is still the
            // downloaded years.
            var years = await _publicationCollection.GetAvailableYearsAsync(mepsLanguage, publicationType).ConfigureAwait(false);

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            if (catalog != null)
            {
                years = years.Union(catalog.GetAvailableYears(mepsLanguage, publicationType));
            }

            // Newest year first, with duplicates already removed by Union. For example, local {1,
            // 3} and catalog {3, 4} give [4, 3, 1].
            return years.OrderByDescending(year => year).ToList();
        }

        /// <summary>
        /// Returns media categories for a language, with their image assets filled in from the
        /// catalog. The result is an empty list when there is no catalog.
        /// </summary>
        public async Task<IReadOnlyList<IMediaCategory>> GetAvailableMediaCategoriesAsync(LanguageId mepsLanguage, LanguageId uiLanguageId, PublicationType publicationType)
        {
            var mediaCategories = new List<IMediaCategory>();

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            if (catalog != null)
            {
                var allMediaCategories = catalog.GetAvailableMediaCategories(mepsLanguage, uiLanguageId);

                //  If a PublicationType is desired, get that media category to send back;
                if (publicationType != null)
                {
                    // Types are compared by Value rather than by object identity, so equal values
                    // from different instances match. A missing category key leaves the result
                    // empty rather than failing.
                    if (publicationType.Value == PublicationType.VideoOnDemand.Value)
                    {
                        var videoCategory = allMediaCategories.Find(cat => cat.Key == "VideoOnDemand");
                        if (videoCategory != null)
                        {
                            mediaCategories = videoCategory.SubCategories;
                        }
                    }
                    else if (publicationType.Value == PublicationType.Audio.Value)
                    {
                        var audioCategory = allMediaCategories.Find(cat => cat.Key == "Audio");
                        if (audioCategory != null)
                        {
                            mediaCategories = audioCategory.SubCategories;
                        }
                    }
                    else
                    {
                        // Any other non-null type throws. This check sits inside the catalog
                        // branch, so it only throws when a catalog exists.
                        throw new ArgumentException("Publication type must be audio or video.");
                    }

                }
                else
                {
                    mediaCategories = allMediaCategories;
                }

                // Every returned category object is changed in place: its ImageAssets is replaced
                // by a new immutable list built from the catalog's image entries for that
                // category. Anyone holding the same category instances sees the new assets.
                foreach (var mediaCategory in mediaCategories)
                {
                    // Each catalog image entry is copied field by field into an ImageAsset; no
                    // image data is fetched here.
                    var imageAssets =
                        catalog
                            .GetImageAssets(mediaCategory)
                            .Select(
                                img =>
                                    new Meps.Images.ImageAsset(
                                        img.Width,
                                        img.Height,
                                        img.NameFragment,
                                        img.Signature,
                                        img.Size,
                                        img.MimeType));

                    mediaCategory.ImageAssets = ImmutableList.ToImmutableList<Meps.Images.IImageAsset>(imageAssets);
                }

            }
            return mediaCategories;
        }

        /// <summary>
        /// Returns a list of all day numbers that have releases
        /// for the specified convention.
        /// </summary>
        /// <param name="mepsLanguage">The MEPS language to use.</param>
        /// <returns>A list of convention day numbers.</returns>
        public async Task<IReadOnlyList<int>> GetConventionDaysThatHaveReleasesAsync(LanguageId mepsLanguage)
        {
            // There are three outcomes. With no catalog the method returns null. If the language
            // has no catalog items with future general availability it returns an empty list.
            // Otherwise it returns the day numbers the catalog reports.
            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);

            if (catalog != null)
            {
                if (!catalog.LanguageHasCatalogItemsWithFutureGeneralAvailability(mepsLanguage))
                {
                    return new List<int>();
                }

                return catalog.GetConventionDayNumbersHavingReleases(mepsLanguage).ToList();
            }

            return null;
        }

        #endregion Filter support (mass)

        #region Catalog Items

        /// <summary>
        /// Returns all library items provided by all Conventions for the current
        /// convention release.
        /// </summary>
        /// <param name="mepsLanguage">The MEPS language to use.</param>
        /// <param name="conventionDay">The convention day to fetch releases from.</param>
        /// <returns>All available releases for the specified convention day.</returns>
        public async Task<IReadOnlyList<ILibraryItem>> GetLibraryItemsForConventionAsync(LanguageId mepsLanguage,
              int conventionDay)
        {
            // Stays null when there is no catalog or the catalog has no items for that language
            // and day. Callers must therefore handle null as well as a list.
            List<ILibraryItem> libraryItems = null;

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            if (catalog != null)
            {
                var catalogItems = catalog.GetCatalogItems(mepsLanguage, conventionDay);
                if (catalogItems.Count > 0)
                {
                    // Collects the publication keys of the day's catalog publication items and
                    // skips items without a key. The query is deferred, so both Any and the Select
                    // below enumerate it.
                    var pubKeys =
                        catalogItems
                            .OfType<ICatalogPublicationItem>()
                            .Select(item => item.PublicationKey)
                            .Where(item => item != null);

                    List<IPublicationCard> publicationCards = null;

                    if (pubKeys.Any())
                    {
                        // Cards are requested concurrently, one GetPublicationCardAsync per key,
                        // and keys with no local card come back null and are dropped. When there
                        // are no keys the list stays null, which the assembly treats as no cards.
                        publicationCards =
                            (await Task.WhenAll(pubKeys.Select(item => _publicationCollection.GetPublicationCardAsync(item))).ConfigureAwait(false)).Where(item => item != null).ToList();
                    }

                    var mediaKeys = catalogItems.OfType<ICatalogMediaItem>().Select(m => m.MediaKey);
                    // Media cards for every catalog media key are fetched in one call.
                    var mediaCards = await _mediaCollection.GetMediaCardsAsync(mediaKeys.ToArray()).ConfigureAwait(false);

                    // Passing false for includeItemsNotInCatalog keeps the result to the day's
                    // catalog items. Passing false for excludeNotGenerallyAvailable keeps items
                    // the catalog marks as not generally available. Downloaded cards are attached
                    // where the keys match.
                    libraryItems = AssembleLibraryItems<ILibraryItem, IMediaCard>(catalogItems, publicationCards, mediaCards.ToList(), false, false);
                }
            }

            return libraryItems;
        }

        /// <summary>
        /// Returns library items for the specified publication category type.
        /// </summary>
        public async Task<IReadOnlyList<ILibraryPublicationItem>> GetLibraryPublicationItemsAsync(PublicationType pubType, int pubYear = default)
        {
            // Passing default for the nullable language gives null, which makes
            // GetCatalogItemsAsync query the catalog across all languages. Audio and video types
            // throw there, before any card is read.
            var catalogItems = await GetCatalogItemsAsync(default, pubType, pubYear).ConfigureAwait(false);

            var pubCards = await _publicationCollection.GetPublicationCardsAsync(pubType, pubYear).ConfigureAwait(false);

            // The three-argument overload keeps cards that are absent from the catalog and drops
            // catalog items that are not generally available. Cast then requires every assembled
            // item to be a publication item.
            return AssembleLibraryItems(catalogItems, pubCards.ToList()).Cast<ILibraryPublicationItem>().ToList();
        }

        /// <summary>
        /// Returns library items for the specified language and publication category type
        /// </summary>
        public async Task<IReadOnlyList<ILibraryPublicationItem>> GetLibraryPublicationItemsAsync(LanguageId mepsLanguage, PublicationType pubType, int pubYear = default)
        {
            // Same as the overload above, but both the catalog query and the local cards are
            // limited to one language.
            var catalogItems = await GetCatalogItemsAsync(mepsLanguage, pubType, pubYear).ConfigureAwait(false);

            var pubCards = await _publicationCollection.GetPublicationCardsAsync(mepsLanguage, pubType, pubYear).ConfigureAwait(false);

            return AssembleLibraryItems(catalogItems, pubCards.ToList()).Cast<ILibraryPublicationItem>().ToList();
        }

        /// <summary>
        /// Returns library media items for the specified language and publication category type
        /// </summary>
        public async Task<IReadOnlyList<ILibraryMediaItem>> GetLibraryMediaItemsAsync(LanguageId mepsLanguage, PublicationType pubType, IMediaCategory mediaCategory = null)
        {
            Requires.NotNull(pubType, nameof(pubType));

            // This is the reverse of GetCatalogItemsAsync, which rejects these two types; here
            // only audio or video is accepted.
            if (pubType.Value != PublicationType.Audio.Value && pubType.Value != PublicationType.VideoOnDemand.Value)
            {
                throw new ArgumentException("Publication type must be audio or video.");
            }

            // When a media category is given, it takes precedence, and the language and type serve
            // only the validation above. Otherwise the catalog is queried by language and type.
            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            // Without a catalog, an empty catalog list is used.
            var catalogItems = (mediaCategory != null
                ? catalog?.GetCatalogItems(mediaCategory)
                : catalog?.GetCatalogItems(mepsLanguage, pubType)) ?? new List<ICatalogItem>();

            // Only media catalog items supply keys. Local cards are fetched just for those keys,
            // so downloaded media outside this catalog selection is not read here.
            var mediaKeys = catalogItems.OfType<ICatalogMediaItem>().Select(item => item.MediaKey).ToArray();
            var mediaCards = await _mediaCollection.GetMediaCardsAsync(mediaKeys);

            // Catalog items that are not generally available are dropped. Any fetched card left
            // unmatched is still added, at its catalog position when one exists.
            return AssembleLibraryMediaItems(catalogItems, mediaCards.ToList());
        }

        /// <summary>
        /// Returns all library media items from some multimedia category
        /// (no catalog support). This is not a true GetLibraryItemsAsync method
        /// as this method will only return associated local media.
        /// </summary>
        /// <param name="publication">The publication to fetch media for.</param>
        /// <param name="multimediaCategory">The category of media to fetch.</param>
        /// <returns>All available media items from the specified MultimediaCategory.</returns>
        public async Task<IReadOnlyList<ILibraryMediaItem>> GetLibraryMediaItemsAsync(IPublication publication,
                                                                                    MultimediaCategory multimediaCategory)
        {
            // The media keys built below are used only for the catalog lookup. The local cards
            // come from the publication's own video cards.
            Requires.NotNull(publication, nameof(publication));

            var mediaKeys =
                publication
                    .GetMultimediaDocuments(multimediaCategory)
                    .Values
                    .Select(mm =>
                    {
                        var builder = mm.GetMediaKeyBuilder();
                        builder.MepsDocumentId = 0; // DVD Files don't use MepsDocumentId (according to QT convention)
                        return (MediaKey)builder;
                    })
                    .ToList();

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            // Null when there is no catalog, in which case only the publication's local video
            // cards are returned.
            var catalogItems = catalog?.GetCatalogItems(mediaKeys, false);

            // Only the two video categories are supported. Any other category throws
            // NotSupportedException, after the catalog has already been fetched.
            switch (multimediaCategory)
            {
                case MultimediaCategory.VideoIllustration:
                case MultimediaCategory.VideoInThePublication:
                    var mediaCards = await _mediaCollection.GetMediaCardsAsync<IVideoCard>(publication.PublicationKey).ConfigureAwait(false);

                    // This overload returns base items; the as-cast gives each element as
                    // ILibraryMediaItem, or null for an element that is not a media item.
                    return
                        AssembleLibraryItems(catalogItems, mediaCards.ToList())
                            .Select(card => card as ILibraryMediaItem)
                            .ToList();
                default:
                    throw new NotSupportedException(multimediaCategory.ToString());
            }
        }

        /// <summary>
        /// Returns all library media items from some multimedia category
        /// (no catalog support). This is not a true GetLibraryItemsAsync method
        /// as this method will only return associated local media.
        /// </summary>
        /// <param name="bible">The publication to fetch media for.</param>
        /// <param name="bibleBook">The Bible book to fetch media for.</param>
        /// <returns>All available media items from the specified MultimediaCategory.</returns>
        public async Task<IReadOnlyList<ILibraryMediaItem>> GetLibraryMediaItemsAsync(IBible bible, BibleBookInfo bibleBook)
        {
            Requires.NotNull(bible, nameof(bible));
            Requires.NotNull(bibleBook, nameof(bibleBook));

            // Starts empty, so without a catalog only the local cards for the book are listed.
            var catalogItems = new List<ICatalogItem>();

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            if (catalog != null)
            {
                catalogItems = catalog.GetCatalogItems(bible, bibleBook);
            }

            // Only multimedia in these two categories is turned into media keys; anything else
            // attached to the book is ignored.
            var supportedCategories = new[]
            {
                MultimediaCategory.VideoIllustration,
                MultimediaCategory.VideoInThePublication
            };

            var mediaKeys = PublicationEx.GetMultimediaForBibleBook(bible, bibleBook.BookNumber, MajorMediaType.Document)
                                .Where(mm => supportedCategories.Contains(mm.CategoryType))
                                .Select(mm =>
                                {
                                    var builder = mm.GetMediaKeyBuilder();
                                    // Each key carries the requested book number, replacing
                                    // whatever the builder held.
                                    builder.BookNumber = (int)bibleBook.BookNumber;
                                    builder.MepsDocumentId = 0; // DVD Files don't use MepsDocumentId (according to QT convention)
                                    return (MediaKey)builder;
                                })
                                .ToArray();

            // Cards are fetched only for the keys built above. They are then merged with the
            // book's catalog items, and catalog items that are not generally available are
            // dropped.
            var mediaCards = await _mediaCollection.GetMediaCardsAsync(mediaKeys).ConfigureAwait(false);

            return AssembleLibraryMediaItems(catalogItems, mediaCards.ToList());
        }

        #endregion Catalog Items

        #region Sort (mass)

        /// <summary>
        /// Returns a list of an item type which have just been released.
        /// </summary>
        /// <param name="mepsLanguage">The MEPS language to use.</param>
        /// <typeparam name="TLibraryItem">The type of library item to search.</typeparam>
        /// <returns>All items recently released, sorted by most recent first.</returns>
        public async Task<IReadOnlyList<TLibraryItem>> GetNewestLibraryItemsAsync<TLibraryItem>(LanguageId mepsLanguage) where TLibraryItem : ILibraryItem
        {
            // Throws for a negative language id before any I/O.
            Requires.That(mepsLanguage >= 0, nameof(mepsLanguage), "Invalid MEPS language");

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            if (catalog == null)
            {
                // With no catalog there are no release dates, so the result is empty rather than
                // falling back to local items.
                return new List<TLibraryItem>();
            }

            var todayNominalDateUtc = DateTimeOffset.UtcNow;
            var dateToday = todayNominalDateUtc;
            // The cutoff is 45 days before the current UTC time. Only its month and year go to the
            // catalog queries below.
            var earliestNewReleaseDate = dateToday.AddDays(-NumberOfDaysForWhatsNew);

            // The type argument chooses the catalog query: ILibraryMediaItem reads media items,
            // and any other type reads publication items.
            var catalogItems = typeof(TLibraryItem) == typeof(ILibraryMediaItem)
                    ? catalog.GetNewestCatalogMediaItems(mepsLanguage, earliestNewReleaseDate.Month, earliestNewReleaseDate.Year)
                    : catalog.GetNewestCatalogPublicationItems(mepsLanguage, earliestNewReleaseDate.Month,
                        earliestNewReleaseDate.Year);

            // All local publication and media cards are loaded, because the newest catalog items
            // may match any subset of them.
            var pubCards = await _publicationCollection.GetPublicationCardsAsync().ConfigureAwait(false);
            var mediaCards = await _mediaCollection.GetMediaCardsAsync<IMediaCard>(null).ConfigureAwait(false);

            // With includeItemsNotInCatalog false, only catalog entries appear, and local cards
            // only enrich matching entries. With excludeNotGenerallyAvailable true, entries that
            // are not generally available are dropped. The list is freshly built, so sorting it
            // does not touch any cache.
            var libraryItems = AssembleLibraryItems<TLibraryItem, IMediaCard>(
            catalogItems,
            pubCards.ToList(),
            mediaCards.ToList(), false, true);

            // Sort the items newest first using the catalog date (if available),
            // with issue number as a secondary sort.
            libraryItems.Sort((item1, item2) =>
            {
                // The date comparison and its issue tie-break run only when both items have a
                // catalog date. If either item lacks one, the order comes from the titles alone.
                int result = 0;
                if (item1.CatalogedDate.HasValue && item2.CatalogedDate.HasValue)
                {
                    result = item2.CatalogedDate.Value.CompareTo(item1.CatalogedDate.Value);

                    // Break ties by sorting latest issue first
                    if (result == 0)
                    {
                        // The operands are reversed so the higher issue number comes first. If
                        // item2 has no key, the null-conditional yields null, and ?? turns it into
                        // a tie.
                        result = item2.PublicationKey?.IssueTagNumber.CompareTo(item1.PublicationKey?.IssueTagNumber) ?? 0;
                    }
                }

                // Break ties by ordinal (stripped punctuation) sorting of titles
                if (result == 0)
                {
                    // Final tie-break: an ascending ordinal comparison of the titles with
                    // punctuation stripped.
                    result = string.CompareOrdinal(item1.Title.StripPunctuation(), item2.Title.StripPunctuation());
                }

                return result;
            });

            return libraryItems;
        }

        /// <summary>
        /// Returns library items which are downloaded, grouped by type.
        /// </summary>
        /// <typeparam name="TLibraryItem">The type of library item to search.</typeparam>
        public async Task<IDictionary<PublicationType, IReadOnlyList<TLibraryItem>>> GetDownloadedLibraryItemsGroupedByTypeAsync<TLibraryItem>() where TLibraryItem : ILibraryItem
        {
            // Groups local items by publication type, sorted by title within each group; empty
            // groups are omitted.
            var itemsGroupedByType = new Dictionary<PublicationType, IReadOnlyList<TLibraryItem>>();

            var localItems = await GetLocalLibraryItemsAsync<TLibraryItem>().ConfigureAwait(false);

            // For ILibraryItem or any other type argument, neither branch below runs. The type
            // list then stays empty and the result is an empty dictionary.
            var libraryItemTypes = new List<PublicationType>();

            // Add publication types if we're grouping publications.
            if (typeof(TLibraryItem) == typeof(ILibraryPublicationItem))
            {
                // A null language asks the collection for local publication types across all
                // languages.
                libraryItemTypes = await GetLocalPublicationTypesAsync(null).ConfigureAwait(false);
                libraryItemTypes.Remove(PublicationType.Bible);
            }
            else if (typeof(TLibraryItem) == typeof(ILibraryMediaItem))
            {
                libraryItemTypes.Add(PublicationType.Audio);
                libraryItemTypes.Add(PublicationType.VideoOnDemand);
            }

            foreach (var pubType in libraryItemTypes)
            {
                // Equals compares each item's type with the group key. Titles are ordered
                // ordinally with punctuation stripped, the same rule as the newest-items
                // tie-break.
                var items = localItems.Where(item => item.PublicationType.Equals(pubType))
                                      .OrderBy(item => item.Title, Comparer<string>.Create((t1, t2) => string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation())))
                                      .ToList();

                if (items.Count > 0)
                {
                    itemsGroupedByType[pubType] = items;
                }
            }

            return itemsGroupedByType;
        }

        /// <summary>
        /// Returns downloaded library items sorted by popularity.
        /// </summary>
        /// <param name="ascending">If results should be ascending (usually descending).</param>
        /// <param name="limit">The number of items to return or -1 for unlimited.</param>
        /// <typeparam name="TLibraryItem">The type of library item to search.</typeparam>
        /// <returns>Library items sorted by popularity, or by library size if no download history is found.</returns>
        public async Task<IReadOnlyList<TLibraryItem>> GetDownloadedLibraryItemsByPopularityAsync<TLibraryItem>(bool ascending = false, int limit = -1)
        where TLibraryItem : ILibraryItem
        {
            // Get local items which have a metric
            var localItemsList = (await GetLocalLibraryItemsAsync<TLibraryItem>().ConfigureAwait(false)).Ignore(PublicationType.Bible).ToList();

            // The ranking service receives the same limit, so when ascending is true the reversal
            // applies to the top ranked entries it returned, not to the whole history.
            var rankedItems = await _popularityContest.GetMostPopularItemsAsync(limit).ConfigureAwait(false);

            if (ascending)
            {
                rankedItems = rankedItems.Reverse().ToList();
            }

            // Compose library items in ranked order
            var popularItems = new Dictionary<string, TLibraryItem>(localItemsList.Count);

            // Local items are indexed by the string form of their media key or publication key,
            // which is what each ranked ItemKey is matched against.
            foreach (var localItem in localItemsList)
            {
                var key = localItem.IsMedia ? ((ILibraryMediaItem)localItem).MediaKey.ToString() : localItem.PublicationKey.ToString();
                popularItems.Add(key, localItem);
            }

            var orderedItems = new List<TLibraryItem>();

            // Walking the ranking in order keeps popularity order; ranked keys with no downloaded
            // item are skipped.
            foreach (var rankedItem in rankedItems)
            {
                if (popularItems.TryGetValue(rankedItem.ItemKey, out TLibraryItem libraryItem))
                {
                    orderedItems.Add(libraryItem);
                }
            }

            // If we didn't find all items requested in popularity ranking,
            // maybe we need more info from this user.
            // Top off with arbitrary downloaded items until we have items matching the grid size requested.
            if (orderedItems.Count < limit || limit == -1)
            {
                // Example with limit 4, a ranking of A, B, X where X is not downloaded, and local
                // items A to E. The ranking yields A, B, numToAdd is 2, so C and D are appended
                // and the loop stops. With limit -1, numToAdd starts below zero and never reaches
                // zero when decremented, so every remaining local item is appended.
                if (localItemsList.Count > orderedItems.Count)
                {
                    var numToAdd = limit - orderedItems.Count;

                    foreach (var localItem in localItemsList)
                    {
                        // Contains uses the items' default equality, so an item already placed by
                        // the ranking is not added twice.
                        if (!orderedItems.Contains(localItem))
                        {
                            orderedItems.Add(localItem);

                            if (--numToAdd == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return orderedItems;
        }

        /// <summary>
        /// Returns downloaded library items sorted by library size.
        /// </summary>
        /// <param name="limit">The number of items to return or -1 for the unlimited.</param>
        /// <typeparam name="TLibraryItem">The type of library item to search.</typeparam>
        /// <returns>All available library items, sorted by library size (unordered).</returns>
        public async Task<IReadOnlyList<TLibraryItem>> GetDownloadedLibraryItemsBySizeAsync<TLibraryItem>(int limit = -1) where TLibraryItem : ILibraryItem
        {
            // Bible items are left out, and the rest are ordered by FileSize, largest first.
            var itemsSortedBySize = (await GetLocalLibraryItemsAsync<TLibraryItem>().ConfigureAwait(false))
                                        .Ignore(PublicationType.Bible)
                                        .OrderByDescending(item => item.FileSize);

            // A limit of -1 returns everything; any other negative limit makes Take return an
            // empty list.
            return limit == Unlimited ? itemsSortedBySize.ToList() : itemsSortedBySize.Take(limit).ToList();
        }

        #endregion Sort (mass)

        #region Library Items

        /// <summary>
        /// Returns library items with an update pending.
        /// </summary>
        /// <param name="limit">The limit of how many items to return or -1 for unlimited.</param>
        public async Task<IReadOnlyList<TLibraryItem>> GetLibraryItemsPendingUpdateAsync<TLibraryItem>(int limit = -1) where TLibraryItem : ILibraryItem
        {
            // -1 is mapped to int.MaxValue so Take keeps every match. Items come from the cached
            // local view, so IsOutOfDate reflects the state at the time that cache was built.
            limit = limit == Unlimited ? int.MaxValue : limit;

            return
                (await GetLocalLibraryItemsAsync<TLibraryItem>().ConfigureAwait(false))
                    .Where(item => item.IsOutOfDate)
                    .Take(limit)
                    .ToList();
        }

        /// <summary>
        /// Returns a single library media item which could refer to a
        /// downloaded or downloadable Media card.
        /// </summary>
        /// <param name="mediaKey">The key of the desired media card model.</param>
        public async Task<ILibraryMediaItem> GetLibraryMediaItemAsync(MediaKey mediaKey)
        {
            Requires.NotNull(mediaKey, nameof(mediaKey));

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            // Null when there is no catalog; otherwise it holds the catalog entries for this one
            // key.
            var catalogItems = catalog?.GetCatalogItems(new List<MediaKey> { mediaKey }, false);

            var mediaCards = (await _mediaCollection.GetMediaCardsAsync(mediaKey).ConfigureAwait(false)).ToList();

            // With a catalog and no hits on either side, null is returned here. Without a catalog
            // the test is false, but with no cards the assembly is empty and FirstOrDefault still
            // gives null.
            if (catalogItems?.Count == 0 && mediaCards.Count == 0)
            {
                return null;
            }

            // When both sides match, the assembly pairs them into one item. Cast throws if an
            // assembled item is not a media item.
            return
                AssembleLibraryItems(catalogItems, mediaCards)
                    .Cast<ILibraryMediaItem>()
                    .FirstOrDefault();
        }

        /// <summary>
        /// Returns all languages for a library media item which could be
        /// downloaded or downloadable by the user.
        /// </summary>
        /// <param name="mediaKey">The key of the desired media card model.</param>
        /// <typeparam name="TLibraryItem">The type of library items to fetch.</typeparam>
        public async Task<IReadOnlyList<TLibraryItem>> GetLanguageAgnosticLibraryItemsAsync<TLibraryItem>(MediaKey mediaKey) where TLibraryItem : ILibraryMediaItem
        {
            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            // This catalog lookup passes true, while the single-key lookups elsewhere in this
            // class pass false. The cards come from the language-agnostic query for the same key.
            var catalogItems = catalog?.GetCatalogItems(new List<MediaKey> { mediaKey }, true);
            var mediaCards = await _mediaCollection.GetLanguageAgnosticMediaCardsAsync(mediaKey).ConfigureAwait(false);

            return
                AssembleLibraryItems(catalogItems, mediaCards.ToList())
                    .Cast<TLibraryItem>()
                    .ToList();
        }

        /// <summary>
        /// Returns all languages for a library publication item which could be
        /// downloaded or downloadable by the user.
        /// </summary>
        /// <param name="publicationKey">The key of the desired publication.</param>
        /// <param name="rootSymbol">Root publication symbol, which is IssueHistoricalSymbol from the publication.</param>
        /// <typeparam name="TLibraryItem">The type of library items to fetch.</typeparam>
        public async Task<IReadOnlyList<TLibraryItem>> GetLanguageAgnosticLibraryItemsAsync<TLibraryItem>(IPublicationKey publicationKey, string rootSymbol) where TLibraryItem : ILibraryPublicationItem
        {
            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            // A null publication key falls back to issue tag number 0 for both the catalog query
            // and the local query; rootSymbol is passed as given.
            var catalogItems = catalog?.GetCatalogItemsWithSameRootPublication(rootSymbol, publicationKey?.IssueTagNumber ?? 0);
            var publicationCards = await _publicationCollection.GetLanguageAgnosticPublicationCardsAsync(rootSymbol, publicationKey?.IssueTagNumber ?? 0);

            // Cast throws InvalidCastException if an assembled item is not a TLibraryItem.
            return
                AssembleLibraryItems(catalogItems, publicationCards.ToList())
                    .Cast<TLibraryItem>()
                    .ToList();
        }

        /// <summary>
        /// Gets all library publication item which contain the provided Bible book
        /// number.
        /// </summary>
        /// <param name="bibleBookNumber">The Bible book to search for.</param>
        /// <returns>All library publication items which contain the provided Bible book number.</returns>
        public async Task<IReadOnlyList<ILibraryPublicationItem>> GetLibraryPublicationItemsContainingBibleBookAsync(int bibleBookNumber)
        {
            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            // Without a catalog, catalogItems is null and only local cards are listed.
            var catalogItems = catalog?.GetCatalogItemsContainingBibleBook(bibleBookNumber);

            // Local cards containing the book are merged with the catalog items. Cards missing
            // from the catalog are kept, and catalog items that are not generally available are
            // dropped.
            var publicationCards = await _publicationCollection.GetPublicationCardsContainingBibleBookAsync(bibleBookNumber).ConfigureAwait(false);

            return AssembleLibraryItems(catalogItems, publicationCards.ToList())
                        .Cast<ILibraryPublicationItem>()
                        .ToList();
        }

        /// <summary>
        /// Gets if a library publication item with an update pending.
        /// </summary>
        /// <param name="publicationKey">The publication key to search for.</param>
        /// <param name="searchAllLanguages">If all languages should be searched (for the same IssueTagNumber), otherwise the exact match is found and queried for update status. Defaults to searching all languages.</param>
        /// <returns>Whether or not the publication has an update pending.</returns>
        public async Task<bool> GetHasPendingUpdateAsync(IPublicationKey publicationKey, bool searchAllLanguages = true)
        {
            Requires.NotNull(publicationKey, nameof(publicationKey));

            // Searches the cached local view built by GetLocalLibraryItemsAsync, not the full
            // catalog.
            var items = await GetLocalLibraryItemsAsync<ILibraryItem>().ConfigureAwait(false);

            if (searchAllLanguages)
            {
                // Matches across languages: the key symbol and issue tag number must equal the
                // given key's, and one out-of-date match is enough. Items with no publication key
                // compare as null and never match.
                return items.Any(item => (item.PublicationKey?.KeySymbol == publicationKey.KeySymbol) &&
                                         (item.PublicationKey?.IssueTagNumber == publicationKey.IssueTagNumber) &&
                                         item.IsOutOfDate);
            }

            // The exact mode uses the given key's Equals; no match gives false.
            var resultItem = items.FirstOrDefault(item => publicationKey.Equals(item.PublicationKey));

            return resultItem?.IsOutOfDate ?? false;
        }

        /// <summary>
        /// Returns a single library item from the specified publication key containing
        /// exactly the provided information.
        /// </summary>
        /// <param name="publicationKey">The publication key of the desired library item.</param>
        public async Task<ILibraryPublicationItem> GetLibraryPublicationItemAsync(IPublicationKey publicationKey)
        {
            Requires.NotNull(publicationKey, nameof(publicationKey));

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            // Without a catalog, catalogItem is null.
            var catalogItem = catalog?.GetCatalogItems(new List<IPublicationKey>(new[] { publicationKey })).FirstOrDefault();

            // Opening the publication supplies its card; a null result means it is not available
            // locally.
            var publication = await _publicationCollection.OpenPublicationAsync(publicationKey).ConfigureAwait(false);

            // Returns null only when neither the catalog nor the local collection knows the key.
            if (publication == null && catalogItem == null)
            {
                return null;
            }

            // Single-element lists, or null for a missing side, let the general assembly pair the
            // catalog data with the card. With the default exclusion, a catalog-only item that is
            // not generally available is dropped and the result is null.
            var pubCard = publication != null ? new List<IPublicationCard> { publication.PublicationCard } : null;

            var catalogItems = catalogItem != null ? new List<ICatalogItem>(new[] { catalogItem }) : null;

            return AssembleLibraryItems(catalogItems, pubCard)
                        .Cast<ILibraryPublicationItem>()
                        .FirstOrDefault();
        }

        #endregion Library Items

        #region Assemble

        /// <summary>
        /// Publications-only wrapper: it keeps cards absent from the catalog and passes no media
        /// cards.
        /// </summary>
        internal List<ILibraryItem> AssembleLibraryItems(
            List<ICatalogItem> catalogItems,
            List<IPublicationCard> pubCards,
            bool excludeNotGenerallyAvailable = true)
        {
            return AssembleLibraryItems<ILibraryItem, IMediaCard>(catalogItems, pubCards, null, true, excludeNotGenerallyAvailable);
        }

        /// <summary>
        /// Media-only wrapper with the same inclusion rules. Its result type requires every
        /// assembled item to be a media item.
        /// </summary>
        internal IReadOnlyList<ILibraryMediaItem> AssembleLibraryMediaItems(
            List<ICatalogItem> catalogItems,
            List<IMediaCard> mediaCards,
            bool excludeNotGenerallyAvailable = true)
        {
            return AssembleLibraryItems<ILibraryMediaItem, IMediaCard>(catalogItems, null, mediaCards, true, excludeNotGenerallyAvailable);
        }

        /// <summary>
        /// Media wrapper that returns base items. It is generic over the card type, so typed lists
        /// such as IVideoCard lists can be passed without copying.
        /// </summary>
        internal List<ILibraryItem> AssembleLibraryItems<TMediaCard>(
            List<ICatalogItem> catalogItems,
            List<TMediaCard> mediaCards,
            bool excludeNotGenerallyAvailable = true) where TMediaCard : IMediaCard
        {
            return AssembleLibraryItems<ILibraryItem, TMediaCard>(
               catalogItems,
               null,
               mediaCards,
               true,
               excludeNotGenerallyAvailable);
        }

        /// <summary>
        /// Builds and caches the view of everything stored locally for the requested item type. It
        /// is protected virtual, so a subclass can supply a different source.
        /// </summary>
        protected virtual async Task<IReadOnlyList<TLibraryItem>> GetLocalLibraryItemsAsync<TLibraryItem>() where TLibraryItem : ILibraryItem
        {
            var cachedLocalItems = GetCachedLocalLibraryItems<TLibraryItem>();

            if (cachedLocalItems != null)
            {
                return cachedLocalItems;
            }

            // Prepare to gather all local items for callers who don't want to specify the query criteria
            // (TLibraryItem indicates what to include).
            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);

            // ILibraryItem asks for both kinds, while ILibraryPublicationItem or ILibraryMediaItem
            // asks for one. Any other type argument sets neither flag and yields an empty list.
            bool isPublications = typeof(TLibraryItem) == typeof(ILibraryPublicationItem) || typeof(TLibraryItem) == typeof(ILibraryItem);
            bool isMedia = typeof(TLibraryItem) == typeof(ILibraryMediaItem) || typeof(TLibraryItem) == typeof(ILibraryItem);

            var catalogItems = new List<ICatalogItem>();

            // All local cards are loaded before the catalog lookup, so the catalog can be queried
            // by exactly those keys.
            List<IPublicationCard> publicationCards = isPublications
                ? (await _publicationCollection.GetPublicationCardsAsync().ConfigureAwait(false)).ToList()
                : new List<IPublicationCard>();

            List<IMediaCard> mediaCards = isMedia
                ? (await _mediaCollection.GetMediaCardsAsync<IMediaCard>(null).ConfigureAwait(false)).ToList()
                : new List<IMediaCard>();

            // Without a catalog, catalogItems stays empty and every card becomes a card-only item.
            if (catalog != null)
            {
                if (isPublications)
                {
                    catalogItems.AddRange(
                        catalog.GetCatalogItems(publicationCards.Select(card => card.PublicationKey).ToList())
                    );
                }

                if (isMedia)
                {
                    catalogItems.AddRange(
                        catalog.GetCatalogItems(mediaCards.Select(card => card.MediaKey).ToList(), false)
                    );
                }
            }

            // Passing true for includeItemsNotInCatalog keeps every local card. Passing false for
            // excludeNotGenerallyAvailable keeps catalog data for downloaded items even when the
            // catalog marks them as not generally available.
            var items = AssembleLibraryItems<TLibraryItem, IMediaCard>(
                catalogItems,
                publicationCards,
                mediaCards,
                true, false
            );

            // The result is cached even when it was built without a catalog. It stays cached until
            // a catalog update or an install or uninstall event clears it.
            SetCachedLocalLibraryItems(items);

            return items;
        }

        #endregion Assemble

        #endregion Interface

        /// <summary>
        /// Pairs catalog items with local cards by key in two passes. The first pass walks the
        /// catalog items in order, keeping only generally available ones when
        /// excludeNotGenerallyAvailable is set. Each becomes a combined item when a matching card
        /// exists, otherwise a catalog-only item. Matched cards are removed from the lists passed
        /// in, so callers hand over copies or lists they no longer need. When
        /// includeItemsNotInCatalog is set, the leftover cards are then placed, publications first
        /// and media after.
        /// </summary>
        private List<TLibraryItem> AssembleLibraryItems<TLibraryItem, TMediaCard>(
            List<ICatalogItem> catalogItems,
            List<IPublicationCard> pubCards,
            List<TMediaCard> mediaCards,
            bool includeItemsNotInCatalog,
            bool excludeNotGenerallyAvailable)
        where TLibraryItem : ILibraryItem
        where TMediaCard : IMediaCard
        {
            var libraryItems = new List<ILibraryItem>();

            // Create library items for each catalog item to start building out user's view
            if (catalogItems != null)
            {
                // The availability filter applies only here. The leftover lookups below search the
                // unfiltered catalogItems, so a card whose catalog item was filtered out still
                // gets that catalog data.
                foreach (var catalogItem in
                    catalogItems.Where(q => excludeNotGenerallyAvailable ? q.IsGenerallyAvailable : true).ToList())
                {
                    if (catalogItem is ICatalogMediaItem catalogMediaItem)
                    {
                        IMediaCard foundMediaCard = null;
                        if (mediaCards != null)
                        {
                            // Find returns the first card with an equal MediaKey. A second card
                            // with the same key stays in the list and is later treated as a
                            // leftover.
                            foundMediaCard = mediaCards.Find(card => CatalogItemMatchesMediaCard(catalogMediaItem, card));
                        }
                        if (foundMediaCard != null)
                        {
                            libraryItems.Add(new LibraryMediaItem(catalogMediaItem, foundMediaCard));
                            // Removing the matched card is what stops it from being added again in
                            // the leftover pass.
                            mediaCards.Remove((TMediaCard)foundMediaCard);
                        }
                        else
                        {
                            libraryItems.Add(new LibraryMediaItem(catalogMediaItem));
                        }

                        continue;
                    }

                    IPublicationCard foundPubCard = null;
                    if (pubCards != null)
                    {
                        // Any catalog item that is not a media item is cast to a publication item,
                        // so an item of neither kind throws InvalidCastException here.
                        foundPubCard = pubCards.Find(card => CatalogItemMatchesPubCard((ICatalogPublicationItem)catalogItem, card));
                    }

                    if (foundPubCard != null)
                    {
                        libraryItems.Add(new LibraryPublicationItem((ICatalogPublicationItem)catalogItem, foundPubCard));
                        pubCards.Remove(foundPubCard);
                    }
                    else
                    {
                        libraryItems.Add(new LibraryPublicationItem((ICatalogPublicationItem)catalogItem));
                    }

                }
            }

            // Add remaining cards not in the catalog which are returned by library
            if (includeItemsNotInCatalog && pubCards != null)
            {
                foreach (var pubCard in pubCards)
                {
                    // Find the matching catalog item
                    var prevItem = catalogItems?.FirstOrDefault(q => pubCard.PublicationKey.Equals((q as ICatalogPublicationItem)?.PublicationKey));

                    // A leftover card whose key appears in the catalog gets that catalog data
                    // attached.
                    var newItem =
                        prevItem is ICatalogPublicationItem previousIndex
                            ? new LibraryPublicationItem(previousIndex, pubCard)
                            : new LibraryPublicationItem(pubCard);

                    bool added = false;

                    if (prevItem is ICatalogPublicationItem catalogPubItem)
                    {
                        // Insert it at that item's catalog position
                        var catalogIndex = catalogItems.IndexOf(catalogPubItem);

                        // Example: catalog [P1, P2, P3] with P2 not generally available and
                        // exclusion on, so the first pass gives [P1, P3]. P2's card is left over,
                        // and its catalog index 1 is below the count of 2, so inserting it gives
                        // [P1, P2, P3]. An index at or past the current count falls through to
                        // appending.
                        if (catalogIndex < libraryItems.Count)
                        {
                            libraryItems.Insert(catalogIndex, newItem);
                            added = true;
                        }
                    }

                    if (!added)
                    {
                        // The catalog data didn't have a match. Just stick it at the bottom. We're hitting what may be corner case
                        // items like language-specific Music.
                        libraryItems.Add(newItem);
                    }
                }
            }

            // If any media remains, add that to the back of the items list, since it doesn't equate to anything in the catalog
            if (includeItemsNotInCatalog && mediaCards != null)
            {
                foreach (IMediaCard mediaCard in mediaCards)
                {
                    // The media leftover pass mirrors the publication one but matches on MediaKey.
                    // It runs after the publication leftovers have already shifted positions.
                    var prevItem = catalogItems?.FirstOrDefault(q => (q as ICatalogMediaItem)?.MediaKey.Equals(mediaCard.MediaKey) ?? false);

                    var newItem =
                    prevItem is ICatalogMediaItem itemIndex
                        ? new LibraryMediaItem(itemIndex, mediaCard)
                        : new LibraryMediaItem(mediaCard);

                    bool added = false;

                    if (prevItem is ICatalogMediaItem catalogPubItem)
                    {
                        // Insert it at that item's catalog position
                        var catalogIndex = catalogItems.IndexOf(catalogPubItem);

                        if (catalogIndex < libraryItems.Count)
                        {
                            libraryItems.Insert(catalogIndex, newItem);
                            added = true;
                        }
                    }

                    if (!added)
                    {
                        // The catalog data didn't have a match. Just stick it at the bottom. We're hitting what may be corner case
                        // items like language-specific Music.
                        libraryItems.Add(newItem);
                    }
                }
            }

            // Cast throws InvalidCastException if an item does not fit TLibraryItem, for example a
            // publication item when media items were requested.
            return libraryItems.Cast<TLibraryItem>().ToList();
        }

        /// <summary>
        /// Key equality alone decides a match; no other card or catalog fields are compared.
        /// </summary>
        private bool CatalogItemMatchesPubCard(ICatalogPublicationItem catalogItem,
                                               IPublicationCard publicationCard)
        {
            return catalogItem.PublicationKey.Equals(publicationCard.PublicationKey);
        }

        private bool CatalogItemMatchesMediaCard(ICatalogMediaItem catalogItem, IMediaCard mediaCard)
        {
            return catalogItem.MediaKey.Equals(mediaCard.MediaKey);
        }

        /// <summary>
        /// A null language selects the all-languages query; exactly one collection call is made
        /// either way.
        /// </summary>
        private async Task<List<PublicationType>> GetLocalPublicationTypesAsync(LanguageId? mepsLanguage)
        {
            var localPubTypes = mepsLanguage.HasValue
                                        ? _publicationCollection.GetPublicationTypesAsync(mepsLanguage.Value)
                                        : _publicationCollection.GetAllPublicationTypesAsync();

            return (await localPubTypes).ToList();
        }
        /// <summary>
        /// Reading Value triggers the one-time build of the preferred order list.
        /// </summary>
        private List<PublicationType> GetPreferredPublicationTypeOrder()
        {
            return _publicationTypeSortOrder.Value;
        }

        #region Caching

        /// <summary>
        /// Dispatches on the type argument to one of three cache slots. Any type other than the
        /// media or publication item interfaces shares the generic slot. Returns null when the slot
        /// is empty, which tells the caller to rebuild.
        /// </summary>
        private IReadOnlyList<TLibraryItem> GetCachedLocalLibraryItems<TLibraryItem>() where TLibraryItem : ILibraryItem
        {
            if (typeof(TLibraryItem) == typeof(ILibraryMediaItem))
            {
                lock (LocalMediaItemCacheLocker)
                {
                    if (_cachedLocalLibraryMediaItems != null)
                    {
                        return _cachedLocalLibraryMediaItems as IReadOnlyList<TLibraryItem>;
                    }
                }
            }
            else if (typeof(TLibraryItem) == typeof(ILibraryPublicationItem))
            {
                lock (LocalPubItemCacheLocker)
                {
                    if (_cachedLocalLibraryPublicationItems != null)
                    {
                        return _cachedLocalLibraryPublicationItems as IReadOnlyList<TLibraryItem>;
                    }
                }
            }
            else // Generic LibraryItem
            {
                lock (LocalItemCacheLocker)
                {
                    if (_cachedLocalLibraryItems != null)
                    {
                        return _cachedLocalLibraryItems as IReadOnlyList<TLibraryItem>;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Mirror of the read side: each slot is written under its own lock. The as-casts store
        /// null if the list does not have the slot's element type, leaving that slot empty.
        /// </summary>
        private void SetCachedLocalLibraryItems<TLibraryItem>(IReadOnlyList<TLibraryItem> items) where TLibraryItem : ILibraryItem
        {
            if (typeof(TLibraryItem) == typeof(ILibraryMediaItem))
            {
                lock (LocalMediaItemCacheLocker)
                {
                    _cachedLocalLibraryMediaItems = items as IReadOnlyList<ILibraryMediaItem>;
                }
            }
            else if (typeof(TLibraryItem) == typeof(ILibraryPublicationItem))
            {
                lock (LocalPubItemCacheLocker)
                {
                    _cachedLocalLibraryPublicationItems = items as IReadOnlyList<ILibraryPublicationItem>;
                }
            }
            else
            {
                lock (LocalItemCacheLocker)
                {
                    _cachedLocalLibraryItems = items as IReadOnlyList<ILibraryItem>;
                }
            }
        }

        /// <summary>
        /// Each slot is cleared under its own lock, one after another. A concurrent reader may
        /// therefore briefly see one slot cleared and another still filled.
        /// </summary>
        private void ClearLocalLibraryItemCaches()
        {
            lock (LocalItemCacheLocker)
            {
                _cachedLocalLibraryItems = null;
            }

            lock (LocalMediaItemCacheLocker)
            {
                _cachedLocalLibraryMediaItems = null;
            }

            lock (LocalPubItemCacheLocker)
            {
                _cachedLocalLibraryPublicationItems = null;
            }
        }

        /// <summary>
        /// Called from the catalog-update subscription in the constructor; installation events do
        /// not clear these lists.
        /// </summary>
        private void ClearLanguageCaches()
        {
            lock (AllLanguageCacheLocker)
            {
                _cachedAllLanguages = null;
            }

            lock (PubLanguageCacheLocker)
            {
                _cachedPublicationLanguages = null;
            }

            lock (MediaLanguageCacheLocker)
            {
                _cachedMediaLanguages = null;
            }
        }

        #endregion Caching

        #region Helpers

        /// <summary>
        /// Catalog query for publication types only; audio and video throw ArgumentException. It
        /// returns null without a catalog, which the assembly treats as no catalog items, and a
        /// null language selects the all-languages query.
        /// </summary>
        private async Task<List<ICatalogItem>> GetCatalogItemsAsync(LanguageId? mepsLanguage, PublicationType pubType, int pubYear = default)
        {
            Requires.NotNull(pubType, nameof(pubType));

            if (pubType.Value == PublicationType.Audio.Value || pubType.Value == PublicationType.VideoOnDemand.Value)
            {
                throw new ArgumentException("Publication type cannot be audio or video.");
            }

            var catalog = await _catalogService.GetCatalogAsync().ConfigureAwait(false);
            if (catalog == null)
            {
                return null;
            }

            return mepsLanguage.HasValue ? catalog.GetCatalogItems(mepsLanguage.Value, pubType, pubYear)
                                         : catalog.GetCatalogItems(pubType, pubYear);
        }

        #endregion
    }
}

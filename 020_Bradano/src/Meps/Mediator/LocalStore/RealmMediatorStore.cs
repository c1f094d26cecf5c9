/*
 * Keeps downloaded language data (languages, nested categories and media items) in a local Realm
 * file and answers queries on it. Every public method opens its own Realm instance through
 * GetRealmInstance and disposes it before returning. Reads hand back ShallowClone results instead
 * of live objects. PersistLanguageData replaces all data for one language in a single write
 * transaction and then applies media addenda, and ApplyAddendum can run that step on its own. Both
 * rely on FilterLanguageData, which deletes matching items, strips their keys from categories and
 * prunes categories left empty.
 */
using Realms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Bradano.Meps.Mediator.Data;
using Bradano.Meps.Mediator.DataSdk;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.LocalStore
{
    /// <summary>
    /// Optimistically assume that this object is not stored on the main thread, and ensure a new
    /// <see cref="Realm"/> instance is gotten on method invocation rather than holding a <see cref="Realm"/>
    /// instance as a property of the class.
    /// </summary>
    internal sealed class RealmMediatorStore : ILocalMediatorStore
    {
        /// <summary>
        /// The same configuration is used for every instance opened, deleted or reopened by
        /// GetRealmInstance.
        /// </summary>
        private readonly RealmConfiguration _realmConfiguration;
        /// <summary>
        /// ReplaySubject keeps every event, so a subscriber that arrives late still receives
        /// earlier events such as DataFileCorrupt.
        /// </summary>
        private readonly ReplaySubject<MediatorClientLogType> _mediatorClientLogsSubject;

        public IObservable<MediatorClientLogType> MediatorClientLogs { get; }

        internal RealmMediatorStore(string folderPath, string fileName = "mediator.realm")
        {
            _mediatorClientLogsSubject = new ReplaySubject<MediatorClientLogType>();
            MediatorClientLogs = _mediatorClientLogsSubject.AsObservable();

            // ShouldDeleteIfMigrationNeeded makes Realm discard the stored file on a schema
            // mismatch instead of migrating it, so the data has to be persisted again.
            _realmConfiguration = new RealmConfiguration(Path.Combine(folderPath, fileName))
            {
                ShouldDeleteIfMigrationNeeded = true,
                ShouldCompactOnLaunch = (totalBytes, usedBytes) => // 25 MBs
                {
                    var twentyFiveMbs = 25 * 1024UL * 1024UL;
                    // Compacts only when the file is over 26,214,400 bytes and less than half
                    // used. For example, 40 MiB total with 15 MiB used gives 0.375, which triggers
                    // compaction, while 20 MiB total never does.
                    return totalBytes > twentyFiveMbs && ((double)usedBytes / totalBytes) < 0.5;
                }
            };
        }

        public Language GetLanguage(string languageSymbol)
        {
            using (var realmInstance = GetRealmInstance())
            {
                var persistedLanguage = realmInstance.Find<Language>(languageSymbol);
                // Live Realm objects can't be used after the instance is disposed, so a clone is
                // returned. The result is null when no language has this primary key.
                return persistedLanguage?.ShallowClone();
            }
        }

        public Category GetCategory(string languageSymbol, string categoryKey)
        {
            using (var realmInstance = GetRealmInstance())
            {
                // Matches on the linked language's Symbol and the category Key, and returns only
                // the first match.
                var persistedCategory = realmInstance.All<Category>()
                    .Filter($"{nameof(Category.Language)}.{nameof(Language.Symbol)} LIKE $0 " +
                        $"AND {nameof(Category.Key)}=$1", languageSymbol, categoryKey)
                    .AsEnumerable()
                    .FirstOrDefault();
                return persistedCategory?.ShallowClone();
            }
        }

        public IEnumerable<MediaItem> GetMediaItems(ICategory category, bool allowConventionReleases)
        {
            using (var realmInstance = GetRealmInstance())
            {
                // Builds each compound key in the "symbol-naturalKey" form used by
                // PersistLanguageData, so key "x" in language "E" becomes "E-x". Missing items are
                // dropped, convention releases are dropped unless allowed, and the order follows
                // the item's position in category.Media. ToList runs the query before the instance
                // is disposed.
                return category.Media
                    .Select(key => $"{category.Language.Symbol}-{key}")
                    .Select(key => realmInstance.Find<MediaItem>(key))
                    .Where(item => allowConventionReleases ? item != null : (item != null && !item.IsConventionRelease))
                    .OrderBy(item => category.Media.IndexOf(item.NaturalKey))
                    .Select(item => item.ShallowClone())
                    .ToList();
            }
        }

        public ISet<Language> GetAvailableLanguages()
        {
            using (var realmInstance = GetRealmInstance())
            {
                return new HashSet<Language>(realmInstance.All<Language>().AsEnumerable().Select(language => language.ShallowClone()));
            }
        }

        public MediaItem FindMediaItem(string languageSymbol, string languageAgnosticNaturalKey)
        {
            using (var realm = GetRealmInstance())
            {
                // Returns the first item matching both the language symbol and the
                // language-agnostic key, or null.
                var results = realm.All<MediaItem>()
                    .Where(i => i.LanguageSymbol == languageSymbol &&
                        i.LanguageAgnosticNaturalKey == languageAgnosticNaturalKey)
                    .AsEnumerable();
                var mediaItem = results.FirstOrDefault();
                return mediaItem?.ShallowClone();
            }
        }

        public MediaItem FindMediaItem(MediaType mediaType, string languageSymbol, string pubSymbol, int? documentId, int? issueDate, int? track)
        {
            using (var realmInstance = GetRealmInstance())
            {
                return FindMediaItem(realmInstance, mediaType, languageSymbol, pubSymbol, documentId, issueDate, track);
            }
        }

        public MediaItem FindUniversalMediaItem(MediaType mediaType, string languageSymbolForTitle, string pubSymbol, int? documentId, int? issueDate, int? track)
        {
            using (var realmInstance = GetRealmInstance())
            {
                // A null language symbol selects the universal (non-localized) item. Its
                // NaturalKey is then combined with languageSymbolForTitle to fetch the localized
                // copy by compound key, so the result is null if either lookup fails.
                var persistedUniversalItem = FindMediaItem(realmInstance, mediaType, null, pubSymbol, documentId, issueDate, track);
                if (persistedUniversalItem == null)
                {
                    return null;
                }
                var persistedLanguageItemKey = $"{languageSymbolForTitle}-{persistedUniversalItem.NaturalKey}";
                var mediaItem = realmInstance.Find<MediaItem>(persistedLanguageItemKey);
                return mediaItem?.ShallowClone();
            }
        }

        public IEnumerable<MediaItem> FindMediaItemsInAllLanguages(string languageAgnosticNaturalKey)
        {
            using (var realm = GetRealmInstance())
            {
                // The first ToList detaches the results from the query, and the second
                // materialises the clones while the instance is still open.
                return realm.All<MediaItem>()
                    .Where(i => i.LanguageAgnosticNaturalKey == languageAgnosticNaturalKey)
                    .ToList()
                    .Select(item => item.ShallowClone())
                    .ToList();
            }
        }

        public void PersistLanguageData(LanguageData responseData, ImageSizes imageSizes, DesiredImageSizes desiredImageSizes, IEnumerable<MediaAddendum> mediaAddendum)
        {
            var language = responseData.Language;
            var categories = responseData.Categories;
            var mediaItems = responseData.MediaItems;

            using (var realm = GetRealmInstance())
            {
                realm.Write(() =>
                {
                    // Add is called with update false, which fails on an existing primary key, so
                    // the language's old records must be removed first. Deletion, re-adding and
                    // filtering all run in one write transaction.
                    DeleteLanguageData(realm, language.Symbol);

                    var persistedLanguage = language;
                    realm.Add(persistedLanguage, update: false);

                    foreach (var category in categories)
                    {
                        // Links the whole category tree to the language and converts its images
                        // before the category is added.
                        PrepareNestedMemberClosure(category, language, desiredImageSizes, imageSizes);
                        realm.Add(category, update: false);
                    }
                    foreach (var mediaItem in mediaItems)
                    {
                        // This compound key format is relied on by GetMediaItems,
                        // FindUniversalMediaItem and the BEGINSWITH prefix in DeleteLanguageData.
                        mediaItem.CompoundKey = $"{language.Symbol}-{mediaItem.NaturalKey}";
                        var jsonImages = mediaItem.JsonImages;
                        if (jsonImages != null)
                        {
                            mediaItem.PersistedImages = RealmImages.Create(jsonImages, desiredImageSizes, imageSizes);
                        }
                        realm.Add(mediaItem, update: false);
                    }

                    // Addendum
                    FilterLanguageData(realm, language.Symbol, mediaAddendum);
                });
            }
        }

        /// <summary>
        /// Recurses through PersistedSubcategories so that every nested category gets the language
        /// link and converted images. Categories without images or subcategories are left as they
        /// are.
        /// </summary>
        internal static void PrepareNestedMemberClosure(Category category, Language language, DesiredImageSizes desiredImageSizes, ImageSizes imageSizes)
        {
            category.PersistedLanguage = language;
            var jsonImages = category.JsonImages;
            if (jsonImages != null)
            {
                category.PersistedImages = RealmImages.Create(jsonImages, desiredImageSizes, imageSizes);
            }

            var subcategories = category.PersistedSubcategories;
            if (subcategories != null)
            {
                foreach (var subcategory in subcategories)
                {
                    PrepareNestedMemberClosure(subcategory, language, desiredImageSizes, imageSizes);
                }
            }
        }

        public void ApplyAddendum(string languageSymbol, IEnumerable<MediaAddendum> mediaAddendum)
        {
            // Returns early on a null or empty addendum, so no Realm instance is opened for
            // nothing.
            if (mediaAddendum == null || !mediaAddendum.Any())
            {
                return;
            }
            using (var realm = GetRealmInstance())
            {
                realm.Write(() =>
                {
                    FilterLanguageData(realm, languageSymbol, mediaAddendum);
                });
            }
        }

        /// <summary>
        /// The caller owns the returned instance and must dispose it. On a file-access error the
        /// event is published, the whole file is deleted and a fresh instance is opened, so all
        /// stored languages are lost, and a second failure propagates to the caller.
        /// </summary>
        internal Realm GetRealmInstance()
        {
            try
            {
                return Realm.GetInstance(_realmConfiguration);
            }
            catch (Realms.Exceptions.RealmFileAccessErrorException)
            {
                _mediatorClientLogsSubject.OnNext(MediatorClientLogType.DataFileCorrupt);
                Realm.DeleteRealm(_realmConfiguration);
                return Realm.GetInstance(_realmConfiguration);
            }
        }

        /// <summary>
        /// Media items are found by the "symbol-" compound-key prefix and removed first, then the
        /// categories linked to the language, and then the language itself.
        /// </summary>
        private void DeleteLanguageData(Realm realm, string languageSymbol)
        {
            var persistedLanguage = realm.Find<Language>(languageSymbol);
            var persistedCategories = realm.All<Category>().Filter($"{nameof(Category.Language)}.{nameof(Language.Symbol)} LIKE $0", languageSymbol);
            var persistedMediaItems = realm.All<MediaItem>().Filter($"{nameof(MediaItem.CompoundKey)} BEGINSWITH $0", languageSymbol + "-");

            if (persistedMediaItems.Any())
            {
                DeleteMediaItems(realm, persistedMediaItems);
            }
            if (persistedCategories.Any())
            {
                DeleteCategories(realm, persistedCategories);
            }
            if (persistedLanguage != null)
            {
                realm.Remove(persistedLanguage);
            }
        }

        private void FilterLanguageData(Realm realm, string languageSymbol, IEnumerable<MediaAddendum> mediaAddendum)
        {
            if (mediaAddendum == null || !mediaAddendum.Any())
            {
                return;
            }

            // An addendum with null or empty Languages matches items with this LANK in every
            // stored language, not only the one being persisted.
            var itemsFilteredInAllLanguages = mediaAddendum
                .Where(filter => filter.Languages == null || filter.Languages.Count() == 0)
                .SelectMany(item => realm.All<MediaItem>().Filter("LanguageAgnosticNaturalKey LIKE $0", item.Lank));

            // An addendum that lists this symbol matches only this language's items with that
            // LANK.
            var itemsFilteredInSpecificLanguages = mediaAddendum
                .Where(filter => filter.Languages != null && filter.Languages.Contains(languageSymbol))
                .SelectMany(item => realm.All<MediaItem>().Filter("LanguageAgnosticNaturalKey LIKE $0 && LanguageSymbol == $1", item.Lank, languageSymbol));

            var finalFilteredItems = itemsFilteredInAllLanguages.Concat(itemsFilteredInSpecificLanguages);
            if (finalFilteredItems == null || !finalFilteredItems.Any())
            {
                return;
            }

            var naturalKeysToDelete = finalFilteredItems.Select(item => item.NaturalKey);
            // Category references are removed before the items are deleted, while the items can
            // still be read for their NaturalKey.
            RemoveCategoryMediaReferences(realm, languageSymbol, naturalKeysToDelete);
            DeleteMediaItems(realm, finalFilteredItems);
        }

        private void RemoveCategoryMediaReferences(Realm realm, string languageSymbol, IEnumerable<string> naturalKeys)
        {
            IQueryable<Category> GetCategories(Realm realmInstance, string langSymbol)
            {
                return realmInstance.All<Category>().Filter($"{nameof(Category.Language)}.{nameof(Language.Symbol)} LIKE $0", langSymbol);
            }

            var results = GetCategories(realm, languageSymbol);
            var emptyCategories = new List<Category>();
            // Only categories that had media before this call are checked. A category is collected
            // when its last media key is removed and it has no subcategories. For example, with
            // Media [a, b] and both keys filtered, it is deleted.
            foreach (var category in results)
            {
                if (category.Media.Any())
                {
                    foreach (var naturalKey in naturalKeys)
                    {
                        if (category.Media.Contains(naturalKey))
                        {
                            category.Media.Remove(naturalKey);
                        }
                    }

                    if (!category.Media.Any() && !category.Subcategories.Any())
                    {
                        emptyCategories.Add(category);
                    }
                }
            }

            // Need to enumerate all categories, otherwise they will remain in Realm.
            if (emptyCategories.Any())
            {
                DeleteCategories(realm, emptyCategories);
                emptyCategories.Clear();

                // Deleting empty children can leave a parent with no media and no subcategories,
                // so the remaining categories are scanned again and those parents are deleted as
                // well.
                foreach (var category in GetCategories(realm, languageSymbol))
                {
                    // Filter empty categories that have lost their subcategories.
                    var isEmptyCategory = !category.Media.Any() && !category.Subcategories.Any();
                    if (isEmptyCategory)
                    {
                        emptyCategories.Add(category);
                    }
                }
                if (emptyCategories.Any())
                {
                    DeleteCategories(realm, emptyCategories);
                }
            }
        }

        private void DeleteMediaItems(Realm realm, IEnumerable<MediaItem> mediaItems)
        {
            if (mediaItems == null || !mediaItems.Any())
            {
                return;
            }
            foreach (var mediaItem in mediaItems)
            {
                // Each item's images object is removed explicitly before the item itself.
                if (mediaItem.PersistedImages != null)
                {
                    realm.Remove(mediaItem.PersistedImages);
                }
                realm.Remove(mediaItem);
            }
        }

        private void DeleteCategories(Realm realm, IEnumerable<Category> categories)
        {
            if (categories == null || !categories.Any())
            {
                return;
            }
            foreach (var category in categories)
            {
                // As with media items, a category's images object is removed before the category.
                if (category.PersistedImages != null)
                {
                    realm.Remove(category.PersistedImages);
                }
                realm.Remove(category);
            }
        }

        /// <summary>
        /// Finds <see cref="MediaItem"/> for given <paramref name="mediaType"/> and compound keys.
        /// Primary key is natural key, combination of the following: <paramref name="languageSymbol"/>, <paramref name="pubSymbol"/>, <paramref name="documentId"/>, <paramref name="issueDate"/> and <paramref name="track"/>.
        /// </summary>
        /// <param name="languageSymbol">If null => universal <see cref="MediaItem"/> / not localized.</param>
        private MediaItem FindMediaItem(Realm realmInstance, MediaType mediaType, string languageSymbol, string pubSymbol, int? documentId, int? issueDate, int? track)
        {
            // Only Audio maps to "AUDIO", and every other media type is treated as "VIDEO".
            var type = mediaType == MediaType.Audio ? "AUDIO" : "VIDEO";
            // Nullable fields are compared with ==, so a null argument matches only items where
            // that field is also null. A null languageSymbol therefore selects universal items.
            var results = realmInstance.All<MediaItem>()
                .Where(i => i.PersistedType == type &&
                    i.LanguageSymbol == languageSymbol &&
                    i.PubSymbol == pubSymbol &&
                    i.DocumentId == documentId &&
                    i.IssueDate == issueDate &&
                    i.Track == track
                );
            var mediaItem = results.FirstOrDefault();
            return mediaItem?.ShallowClone();
        }
    }
}

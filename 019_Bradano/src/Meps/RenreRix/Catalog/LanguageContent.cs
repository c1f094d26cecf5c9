/*
 * Exposes one language's catalog content as observables built on a shared stream of query
 * providers. Each member skips null providers, runs a query for this language, and wraps the
 * results in catalog objects. Those objects get the same image root and provider stream so they
 * can run their own queries. Bibles and publication types are cached and shared. The lookup
 * methods are cold: each subscription queries again and completes after the first provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog
{
    internal sealed class LanguageContent : ILanguageContent
    {
        /// <summary>
        /// Handed to each CatalogPublication built by the lookup methods, alongside the provider
        /// stream.
        /// </summary>
        private readonly Uri _imageAssetsRoot;
        /// <summary>
        /// Kept so each lookup can start a fresh query per subscription instead of sharing a cached
        /// result.
        /// </summary>
        private readonly IObservable<ICatalogQueryProvider> _queryProvider;

        internal LanguageContent(
            Uri imageAssetsRoot,
            uint mepsLanguageId,
            IObservable<ICatalogQueryProvider> queryProvider)
        {
            _imageAssetsRoot = imageAssetsRoot;
            _queryProvider = queryProvider;

            MepsLanguageId = mepsLanguageId;

            // Replay(1).AutoConnect(1) defers the query until the first subscriber, then hands the
            // newest list to later subscribers. It never disconnects, so each new non-null
            // provider rebuilds the list for everyone. ToList fixes the wrappers, so
            // re-enumerating does not create new CatalogBible objects.
            Bibles = queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetBibles(mepsLanguageId)
                    .Select(bible => new CatalogBible(bible, imageAssetsRoot, queryProvider))
                    .ToList())
                .Replay(1)
                .AutoConnect(1);

            // Cached the same way as Bibles, with one PublicationTypeSet per type id returned for
            // this language; each set holds its own cached publication stream.
            PublicationTypes = queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetPublicationTypes(mepsLanguageId))
                .Select(types => types
                    .Select(typeId => new PublicationTypeSet(typeId, mepsLanguageId, imageAssetsRoot, queryProvider))
                    .ToList())
                .Replay(1)
                .AutoConnect(1);

            CuratedAssets = new CuratedAssets(imageAssetsRoot, mepsLanguageId, queryProvider);
            ConventionReleases = new ConventionReleasesSet(imageAssetsRoot, mepsLanguageId, queryProvider);
        }

        public uint MepsLanguageId { get; }

        public IObservable<IEnumerable<ICatalogBible>> Bibles { get; }

        public IObservable<IEnumerable<IPublicationTypeSet>> PublicationTypes { get; }

        public ICuratedAssets CuratedAssets { get; }

        public IConventionReleasesSet ConventionReleases { get; }

        public IObservable<ICatalogPublication> FindPublicationWithKeySymbol(string keySymbol, uint? issueTag)
        {
            // Take(1) ends the sequence after the first non-null provider; if the provider stays
            // null, nothing is emitted and the sequence never completes.
            return _queryProvider
                .WhereNotNull()
                .Select(queries =>
                {
                    // The query accepts a batch of keys, so a one-element array is passed and only
                    // the first match is used.
                    var key = new PublicationKey(MepsLanguageId, keySymbol, issueTag);

                    var publication = queries.GetPublications(new[] { key }).FirstOrDefault();

                    // A missing publication is emitted as a null item rather than an error or an
                    // empty sequence, so subscribers must check for null.
                    if (publication == null)
                    {
                        return null;
                    }

                    return new CatalogPublication(publication, _imageAssetsRoot, _queryProvider);
                })
                .Take(1);
        }

        public IObservable<ICatalogPublication> FindPublicationWithEnglishSymbol(string symbol, uint? issueTag)
        {
            return _queryProvider
                .WhereNotNull()
                .Select(queries =>
                {
                    var publication = queries.GetPublicationsWithEnglishSymbol(MepsLanguageId, symbol, issueTag).FirstOrDefault();

                    if (publication == null)
                    {
                        return null;
                    }

                    return new CatalogPublication(publication, _imageAssetsRoot, _queryProvider);
                })
                .Take(1);
        }

        /// <summary>
        /// Results are not materialized with ToList, so each enumeration of the emitted sequence
        /// builds fresh CatalogPublication wrappers.
        /// </summary>
        public IObservable<IEnumerable<ICatalogPublication>> GetPublicationsWithDocumentId(uint documentId)
        {
            return _queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetPublicationsContaining(documentId, MepsLanguageId)
                    .Select(pub => new CatalogPublication(pub, _imageAssetsRoot, _queryProvider)))
                .Take(1);
        }

        /// <summary>
        /// Only the first non-null provider is asked, and the classification set is passed to the
        /// query as given.
        /// </summary>
        public IObservable<DateTimeOffset?> GetLastAvailableDate(ISet<uint> documentClassifications)
        {
            return _queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetLastAvailableDate(MepsLanguageId, documentClassifications))
                .Take(1);
        }

        public IObservable<IEnumerable<ICatalogPublication>> GetPublicationsMatching(
            uint documentClassification,
            DateTimeOffset targetDate)
        {
            return _queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetPublications(
                        MepsLanguageId,
                        documentClassification,
                        targetDate)
                    .Select(pub => new CatalogPublication(pub, _imageAssetsRoot, _queryProvider)))
                .Take(1);
        }
    }
}

/*
 * Declares synchronous read queries over the catalog and three asynchronous Apply operations. Most
 * lookups return read-only lists of Publication_PublicationAssetDto. These are filtered by
 * language id, publication type, key symbol, release date, document classification, document id or
 * Bible book. Language and type lookups return uint ids. Only the Apply methods return Task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.Meps.RenreRix.Catalog.Query
{
    internal interface ICatalogQueryProvider
    {
        int MaxPublicationSchema { get; }

        Revision GetCurrentRevision();

        IReadOnlyList<uint> GetAvailableLanguages();

        IReadOnlyList<uint> GetPublicationTypes(uint mepsLanguageId);

        IReadOnlyList<Publication_PublicationAssetDto> GetPublications(uint publicationTypeId, uint mepsLanguageId);

        /// <summary>
        /// The nullable uint lets callers pass null for the issue tag.
        /// </summary>
        IReadOnlyList<Publication_PublicationAssetDto> GetPublications(string keySymbol, uint? issueTagNumber);

        /// <summary>
        /// With params, callers may pass any number of PublicationKey values, including none, or an
        /// existing array.
        /// </summary>
        IReadOnlyList<Publication_PublicationAssetDto> GetPublications(params PublicationKey[] publicationKeys);

        IReadOnlyList<Publication_PublicationAssetDto> GetPublicationsWithEnglishSymbol(
            uint language,
            string rootKeySymbol,
            uint? issueTagNumber);

        IReadOnlyList<uint> GetLanguages(ISet<uint> documentClassifications);

        /// <summary>
        /// The result is nullable, so callers must handle a null date.
        /// </summary>
        DateTimeOffset? GetLastAvailableDate(uint mepsLanguageId, ISet<uint> documentClassifications);

        /// <summary>
        /// This overload and the next differ only by the mepsLanguageId filter.
        /// </summary>
        IReadOnlyList<Publication_PublicationAssetDto> GetPublications(
            uint mepsLanguageId,
            uint documentClassification,
            DateTimeOffset targetDate);

        IReadOnlyList<Publication_PublicationAssetDto> GetPublications(
            uint documentClassification,
            DateTimeOffset targetDate);

        /// <summary>
        /// Takes a pair of release dates and a set of language ids.
        /// </summary>
        IReadOnlyList<Publication_PublicationAssetDto> GetPublications(
            DateTimeOffset earliestReleaseDate,
            DateTimeOffset latestReleaseDate,
            ISet<uint> mepsLanguageIds);

        IReadOnlyList<Publication_PublicationAssetDto> GetCuratedAssets(
            uint language,
            uint curatedAssetType);

        IReadOnlyList<Publication_PublicationAssetDto> GetPublicationsContaining(uint documentId);

        IReadOnlyList<Publication_PublicationAssetDto> GetPublicationsContaining(uint documentId, uint mepsLanguageId);

        /// <summary>
        /// Unlike the surrounding queries, this one and the next return IEnumerable, so callers get
        /// no Count or indexer.
        /// </summary>
        IEnumerable<uint> GetConventionReleaseDays(uint mepsLanguageId);

        IEnumerable<Publication_PublicationAssetDto> GetConventionReleases(uint mepsLanguageId);

        /// <summary>
        /// GetBibles has a per-language overload and an unfiltered one.
        /// </summary>
        IReadOnlyList<Publication_PublicationAssetDto> GetBibles(uint mepsLanguageId);

        IReadOnlyList<Publication_PublicationAssetDto> GetBibles();

        IReadOnlyList<Publication_PublicationAssetDto> GetBiblesContainingBook(uint bookNumber);

        /// <summary>
        /// Returns an ISet, so no book number appears twice.
        /// </summary>
        ISet<uint> GetAvailableBibleBooks(Publication_PublicationAssetDto biblePub);

        IReadOnlyList<ImageAssetDto> GetImages(Publication_PublicationAssetDto pubDto);

        IReadOnlyList<PublicationAttributeDto> GetAttributes(Publication_PublicationAssetDto pubAsset);

        IReadOnlyList<Publication_PublicationAssetDto> GetAlternateLanguages(Publication_PublicationAssetDto dto);

        IReadOnlyList<Publication_PublicationAssetDto> GetWithMatchingRootSymbol(string rootKeySymbol, uint? issueTagNumber);

        /// <summary>
        /// Each Apply method returns a Task that callers await to learn when it completes or fails.
        /// </summary>
        Task ApplyDeltas(IEnumerable<DeltaPackage> deltas);

        Task ApplyAddenda(IEnumerable<PublicationAddendum> addenda);

        Task ApplyIndexes();
    }
}

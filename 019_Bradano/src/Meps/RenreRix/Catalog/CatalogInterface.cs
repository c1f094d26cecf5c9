/*
 * Declares the public contracts of the catalog. A client loads a catalog from a remote root into a
 * local folder, and the catalog answers queries about languages, publications, Bibles and curated
 * assets. Updates come as a package that pairs a full keyframe replacement with incremental
 * deltas. Catalog queries return IObservable values, so callers subscribe to get results. The
 * update steps are IConnectableObservable, so no update work starts until the caller connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Subjects;

using Bradano.Meps.RenreRix.Catalog.Lifecycle;

namespace Bradano.Meps.RenreRix.Catalog
{
    /// <summary>
    /// Takes an asset's stream and its URL and returns a bool verdict; KeyframeUpdate passes it to
    /// the download of catalog.db.zip.
    /// </summary>
    public delegate bool ValidateAsset(Stream asset, string assetUrl);

    public interface IConventionReleasesSet
    {
        IObservable<IEnumerable<uint>> Days { get; }

        IObservable<IReadOnlyDictionary<uint, IEnumerable<ICatalogPublication>>> ReleasesByDay { get; }
    }

    public interface IPublicationTypeSet
    {
        uint Id { get; }

        IObservable<IEnumerable<ICatalogPublication>> Publications { get; }
    }

    public interface ILanguageContent
    {
        uint MepsLanguageId { get; }

        IObservable<IEnumerable<ICatalogBible>> Bibles { get; }

        IObservable<IEnumerable<IPublicationTypeSet>> PublicationTypes { get; }
        ICuratedAssets CuratedAssets { get; }
        IConventionReleasesSet ConventionReleases { get; }

        /// <summary>
        /// issueTag is nullable, matching the nullable IssueTagNumber on ICatalogPublication, so a
        /// lookup can pass null for it.
        /// </summary>
        IObservable<ICatalogPublication> FindPublicationWithKeySymbol(string keySymbol, uint? issueTag);

        IObservable<ICatalogPublication> FindPublicationWithEnglishSymbol(string symbol, uint? issueTag);

        IObservable<IEnumerable<ICatalogPublication>> GetPublicationsWithDocumentId(uint documentId);

        /// <summary>
        /// The result is a nullable date, so a query can complete with null instead of a date.
        /// </summary>
        IObservable<DateTimeOffset?> GetLastAvailableDate(ISet<uint> documentClassifications);

        IObservable<IEnumerable<ICatalogPublication>> GetPublicationsMatching(uint documentClassification,
                                                                              DateTimeOffset targetDate);
    }

    public interface ICatalog
    {
        /// <summary>
        /// The returned package holds separate keyframe and delta parts, and each part is applied
        /// by connecting its own ApplyUpdate.
        /// </summary>
        IObservable<ICatalogUpdatePackage> FetchUpdates(IEnumerable<PublicationAddendum> addenda,
                                                        ValidateAsset validateZippedAsset);

        IObservable<IEnumerable<ILanguageContent>> Languages { get; }

        IObservable<DateTimeOffset> CatalogTimestamp { get; }

        IObservable<IEnumerable<ICatalogBible>> Bibles { get;  }

        /// <summary>
        /// Takes a set of classifications, so duplicate classifications passed by a caller collapse
        /// into one before the query sees them.
        /// </summary>
        IObservable<IEnumerable<uint>> GetLanguagesWithClassifications(ISet<uint> documentClassifications);

        IObservable<IEnumerable<ICatalogPublication>> GetPublicationsMatching(uint documentClassification,
                                                                              DateTimeOffset targetDate);

        IObservable<IEnumerable<ICatalogPublication>> GetPublicationsMatching(string keySymbol, uint? issueTagNumber);

        IObservable<IEnumerable<ICatalogPublication>> GetPublicationsWithSameRootSymbol(string rootKeySymbol,
                                                                                        uint? issueTagNumber);

        IObservable<IEnumerable<ICatalogPublication>> GetPublicationsContaining(uint documentId);

        IObservable<IEnumerable<ICatalogBible>> GetBiblesContainingBook(uint bookNumber);

        /// <summary>
        /// Because of params, callers may pass any number of keys, including none, or an existing
        /// array.
        /// </summary>
        IObservable<IEnumerable<ICatalogPublication>> GetPublicationsMatching(params PublicationKey[]
                                                                                  publicationKeys);

        IObservable<IEnumerable<ICatalogPublication>> GetNewPublications(ISet<uint> galrinixLanguageIds);
    }

    public interface ICatalogClient
    {
        IObservable<ICatalog> CurrentCatalog { get; }

        /// <summary>
        /// Takes the same addenda and asset validator that FetchUpdates accepts, so both loading
        /// and updating can apply addenda and check zipped downloads.
        /// </summary>
        IObservable<ICatalog> LoadCatalog(Uri remoteLocation,
                                          DirectoryInfo localLocation,
                                          IEnumerable<PublicationAddendum> addenda,
                                          ValidateAsset validateZippedAsset);
    }

    public interface ICatalogBible
    {
        IObservable<ISet<uint>> AvailableBookNumbers { get; }

        ICatalogPublication Publication { get; }
    }

    public interface ICatalogBibleBook
    {
        uint BookNumber { get; }

        IObservable<IReadOnlyDictionary<uint, ICatalogBible>> AvailableBibles { get; }
    }

    public interface ICuratedAssets
    {
        IObservable<IEnumerable<ICatalogPublication>> TeachingToolbox { get; }

        IObservable<IEnumerable<ICatalogPublication>> LifeAndMinistry { get; }

        IObservable<IEnumerable<ICatalogPublication>> BradanoStudy { get; }
    }

    public interface IKeyframeUpdate
    {
        /// <summary>
        /// In KeyframeUpdate this fires after both downloads succeed and before the old catalog.db
        /// is removed and its files deleted.
        /// </summary>
        IObservable<Unit> FileSwapStarting { get; }

        /// <summary>
        /// In KeyframeUpdate this is parsed from the catalog info's Created string when the update
        /// object is built.
        /// </summary>
        DateTimeOffset CreationDate { get; }

        ulong SizeBytes { get; }

        /// <summary>
        /// Nothing runs until Connect is called; in KeyframeUpdate a success emits Unit, and a
        /// failed stage ends in an error carrying its CatalogUpdateException.
        /// </summary>
        IConnectableObservable<Unit> ApplyUpdate { get; }
    }

    public interface IDeltaUpdate
    {
        IEnumerable<DeltaInfo> Deltas { get; }

        /// <summary>
        /// Connectable like the keyframe step, so deltas are downloaded and applied only after
        /// Connect.
        /// </summary>
        IConnectableObservable<Unit> ApplyUpdate { get; }
    }

    public interface ICatalogUpdatePackage
    {
        /// <summary>
        /// UpdatePackageProvider always fills this part, whichever of its two methods built the
        /// package.
        /// </summary>
        IKeyframeUpdate KeyframeUpdate { get; }
        /// <summary>
        /// UpdatePackageProvider leaves this null for keyframe-only packages and when no delta is
        /// newer than the current revision.
        /// </summary>
        IDeltaUpdate DeltaUpdate { get; }
    }

    public interface IImageAsset
    {
        int Width { get; }

        int Height { get; }
        int SizeBytes { get; }
        string MimeType { get; }
        Uri Location { get; }
    }

    public interface ICatalogPublication
    {
        string PublicationRootKeySymbol { get; }

        uint MepsLanguageId { get; }

        string KeySymbol { get; }

        string Symbol { get; }

        uint? IssueTagNumber { get; }

        uint PublicationTypeId { get; }

        string Title { get; }

        string IssueTitle { get; }

        string ShortTitle { get; }

        string CoverTitle { get; }

        string UndatedTitle { get; }

        string UndatedReferenceTitle { get; }

        uint Year { get; }
        ulong Size { get; }
        DateTimeOffset CatalogedOn { get; }
        DateTimeOffset LastModified { get; }

        DateTimeOffset? GenerallyAvailableDate { get; }

        uint? ConventionReleaseDayNumber { get; }

        bool IsPubliclyReserved { get; }

        uint ExpandedSize { get; }

        uint MinPlatformVersion { get; }

        uint SchemaVersion { get; }

        string Signature { get; }

        DateTimeOffset? LastUpdated { get; }

        string MimeType { get; }

        IObservable<IEnumerable<IImageAsset>> Images { get; }

        IObservable<IEnumerable<PublicationAttribute>> Attributes { get; }

        IObservable<IReadOnlyDictionary<uint, ICatalogPublication>> OtherLanguages { get; }
    }
}

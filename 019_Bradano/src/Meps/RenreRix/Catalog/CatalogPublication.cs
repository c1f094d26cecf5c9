/*
 * Turns one catalog publication row into an immutable object. Scalar columns are copied or parsed
 * once in the constructor. Images, attributes and editions in other languages are observables
 * derived from a stream of query providers. Each of those three streams skips null providers, runs
 * its query against the same row whenever a provider arrives, and replays the latest result to
 * later subscribers. Because AutoConnect connects on the first subscription, no query runs until
 * something subscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog {

    internal class CatalogPublication : ICatalogPublication {

        internal CatalogPublication(Publication_PublicationAssetDto dto,
                                    System.Uri imageAssetsRoot,
                                    IObservable<ICatalogQueryProvider> queries) {
            MepsLanguageId = dto.MepsLanguageId;
            KeySymbol = dto.KeySymbol;
            Symbol = dto.Symbol;
            // A tag number of zero or less is treated as absent and stored as null.
            IssueTagNumber = dto.IssueTagNumber <= 0 ? (uint?)null : dto.IssueTagNumber;
            PublicationTypeId = dto.PublicationTypeId;
            PublicationRootKeySymbol = dto.PublicationRootKeySymbol;
            Title = dto.Title;
            IssueTitle = dto.IssueTitle;
            ShortTitle = dto.ShortTitle;
            CoverTitle = dto.CoverTitle;
            UndatedTitle = dto.UndatedTitle;
            UndatedReferenceTitle = dto.UndatedReferenceTitle;
            Year = dto.Year;
            Size = dto.Size;
            // Both timestamps are required: DateTimeOffset.Parse throws on null or unparseable
            // text, so a bad row makes construction fail.
            CatalogedOn = DateTimeOffset.Parse(dto.CatalogedOn);
            LastModified = DateTimeOffset.Parse(dto.LastModified);
            // This date may be absent in the row (LastUpdated too). It stays null instead of being parsed.
            GenerallyAvailableDate = dto.GenerallyAvailableDate is string availableDate ? DateTimeOffset.Parse(availableDate) : (DateTimeOffset?)null;
            ConventionReleaseDayNumber = dto.ConventionReleaseDayNumber;
            IsPubliclyReserved = dto.Reserved;
            ExpandedSize = dto.ExpandedSize;
            MinPlatformVersion = dto.MinPlatformVersion;
            SchemaVersion = dto.SchemaVersion;
            Signature = dto.Signature;
            LastUpdated = dto.LastUpdated is string lastUpdated ? DateTimeOffset.Parse(lastUpdated) : (DateTimeOffset?)null;
            MimeType = dto.MimeType;

            // Replay(1).AutoConnect() makes the first subscriber trigger the query, and later
            // subscribers receive the last result without rerunning it. The inner Select is lazy,
            // so new PublicationAttribute objects are built each time a result is enumerated.
            Attributes = queries
                .WhereNotNull()
                .Select(a => a.GetAttributes(dto))
                .Select(attributes => attributes.Select(attribute => new PublicationAttribute(attribute.Name, attribute.Id)))
                .Replay(1)
                .AutoConnect();

            // Each URI is built from the root's text, a slash and the fragment: root R and
            // fragment F give R/F. A root already ending in a slash would produce a double slash.
            Images = queries
                .WhereNotNull()
                .Select(ex => ex.GetImages(dto))
                .Select(images => images.Select(
                    image => new ImageAsset(image, new System.Uri($"{imageAssetsRoot}/{image.NameFragment}"))))
                .Replay(1)
                .AutoConnect();

            // ToDictionary throws on a duplicate MepsLanguageId, and that error reaches
            // subscribers as OnError. Each nested instance receives the same provider stream, so
            // its own lazy streams query for its own row only when subscribed.
            OtherLanguages = queries
                .WhereNotNull()
                .Select(id => id.GetAlternateLanguages(dto))
                .Select(pubs => pubs.ToDictionary(pub => pub.MepsLanguageId,
                                                  pub => (ICatalogPublication)new CatalogPublication(pub, imageAssetsRoot, queries)))
                .Replay(1)
                .AutoConnect();
        }

        public uint MepsLanguageId { get; }

        public string KeySymbol { get; }

        public string Symbol { get; }

        public uint? IssueTagNumber { get; }

        public uint PublicationTypeId { get; }

        public string PublicationRootKeySymbol { get; }

        public string Title { get; }

        public string IssueTitle { get; }

        public string ShortTitle { get; }

        public string CoverTitle { get; }

        public string UndatedTitle { get; }

        public string UndatedReferenceTitle { get; }

        public uint Year { get; }

        public string MimeType { get; }

        public ulong Size { get; }

        public DateTimeOffset CatalogedOn { get; }

        public DateTimeOffset LastModified { get; }

        public DateTimeOffset? GenerallyAvailableDate { get; }

        public uint? ConventionReleaseDayNumber { get; }

        public bool IsPubliclyReserved { get; }

        public uint ExpandedSize { get; }

        public uint MinPlatformVersion { get; }

        public uint SchemaVersion { get; }

        public string Signature { get; }

        public DateTimeOffset? LastUpdated { get; }

        public IObservable<IEnumerable<IImageAsset>> Images { get; }

        public IObservable<IEnumerable<PublicationAttribute>> Attributes { get; }

        /// <summary>
        /// The dictionary is keyed by MepsLanguageId, and each value is a fresh publication object
        /// created each time a provider emits.
        /// </summary>
        public IObservable<IReadOnlyDictionary<uint, ICatalogPublication>> OtherLanguages { get; }

    }

}

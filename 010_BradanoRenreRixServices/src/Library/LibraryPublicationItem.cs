using System;
using System.Collections.Immutable;
using System.Linq;
using Validation;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Core.Async;

namespace Bradano.RenreRix.Services.Library
{
    /// <summary>
    /// Wraps a catalog publication item as well as an optional local publication card instance
    /// </summary>
    public class LibraryPublicationItem : ILibraryPublicationItem, ILibraryItem
    {
        /// <summary>
        /// Null when the item was built from a local publication card alone.
        /// </summary>
        private readonly ICatalogPublicationItem _catalogItem;
        /// <summary>
        /// Replaced on each call to GetAggregateDownloadSizeAsync. Earlier results are not reused.
        /// </summary>
        private AsyncLazy<long> _aggregateDownloadSize;

        /// <summary>
        /// Constructs a cataloged item with a local file card
        /// </summary>
        /// <param name="catalogItem">The current cataloged item</param>
        /// <param name="pubCard">Local publication card. Contains the file path and other package properties</param>
        public LibraryPublicationItem(
            ICatalogPublicationItem catalogItem,
            IPublicationCard pubCard)
        {
            Requires.NotNull(catalogItem, nameof(catalogItem));
            Requires.NotNull(pubCard, nameof(pubCard));
            _catalogItem = catalogItem;
            PublicationCard = pubCard;
        }

        /// <summary>
        /// Constructs a cataloged item with no local file card
        /// </summary>
        /// <param name="catalogItem">The current cataloged item</param>
        public LibraryPublicationItem(ICatalogPublicationItem catalogItem)
        {
            Requires.NotNull(catalogItem, nameof(catalogItem));
            _catalogItem = catalogItem;
        }

        /// <summary>
        /// Constructs an item from a local publication card without a catalog entry
        /// </summary>
        /// <param name="pubCard">Local publication card. Contains the file path and other package properties</param>
        public LibraryPublicationItem(IPublicationCard pubCard)
        {
            Requires.NotNull(pubCard, nameof(pubCard));
            PublicationCard = pubCard;
        }

        //Derived Properties
        /// <summary>
        /// Gets info about the locally downloaded jwpub file. Needs to be updated when the local file changes.
        /// </summary>
        /// <value>
        /// May return null when the locally downloaded file has been redownloaded and the metadata hasn't been parsed yet.
        /// The caller needs to "nullcheck" to make sure
        /// </value>
        public IPublicationCard PublicationCard { get; private set; }

        /// <summary>
        /// Gets the attributes (csv when making the catalog json file)
        /// </summary>
        public IImmutableList<string> Attributes 
        {
            get
            {
                // Null when neither the catalog entry nor the card supplies attributes.
                return _catalogItem?.Attributes ?? PublicationCard?.Attributes;
            }
        }

        /// <summary>
        /// Gets the catalog name_fragment which equals the Dbs\PUBxxxx.sqlite name_fragment or PUBxxx name fragment. This has no real equivalent for folder name
        /// since the cataloged folder name is "oid"
        /// </summary>
        public string CatalogNameFragment
        {
            get { return _catalogItem?.NameFragment; }
        }

        /// <summary>
        /// Gets the filename of the main publication whose data is contained in the jwpub.
        /// </summary>
        public string JWPubName
        {
            get { return PublicationCard?.JwpubName; }
        }

        /// <summary>
        /// Gets the type of the publication
        /// </summary>
        public PublicationType PublicationType
        {
            get { return _catalogItem?.PublicationType ?? PublicationCard.PublicationType; }
        }        

        /// <summary>
        /// Gets the publication key. Prefers the cataloged value for this which matches the card local value except localized pub type names(ca-g version)
        /// </summary>
        public IPublicationKey PublicationKey
        {
            get { return _catalogItem?.PublicationKey ?? PublicationCard?.PublicationKey; }
        }

        /// <summary>
        /// Gets the publication language
        /// </summary>
        public int MepsLanguage
        {
            // Throws when neither the catalog entry nor the card supplies a key.
            get { return PublicationKey.MepsLanguage; }
        }

        /// <summary>
        /// Gets the issue tag number for this publication's issue
        /// </summary>
        public int IssueTagNumber
        {
            // With no catalog entry this reads the card, which throws if the card has been cleared
            // by an uninstall.
            get { return _catalogItem?.PublicationKey.IssueTagNumber ?? PublicationCard.PublicationKey.IssueTagNumber; }
        }

        /// <summary>
        /// Gets the issue year if any
        /// </summary>
        public int IssueYear
        {
            get
            {
                if (IssueTagNumber <= 0)
                {
                    return 0;
                }

                // Integer division keeps the leading digits. For example, 20230600 / 10000 gives
                // 2023.
                return IssueTagNumber / 10000;
            }
        }

        /// <summary>
        /// Gets the issue title if any
        /// </summary>
        public string IssueTitle
        {
            get { return _catalogItem?.IssueTitle ?? PublicationCard?.IssueProperties?.Title; }
        }

        /// <summary>
        /// Gets the title of this publication
        /// </summary>
        public string Title
        {
            get 
            { 
                 // Cover titles are tried before plain titles, from both the catalog entry and the
                 // card, in that order.
                 return _catalogItem?.CoverTitle ?? 
                    PublicationCard?.IssueProperties?.CoverTitle ?? 
                    _catalogItem?.Title ?? 
                    PublicationCard.Title;
            }
        }

        /// <summary>
        /// Gets the "short title" which is a special sort of title that is also displayed in UI.
        /// </summary>
        public string ShortTitle 
        {
            get { return _catalogItem?.ShortTitle ?? PublicationCard?.ShortTitle; }
        }

        /// <summary>
        /// Gets the reservation type of this item.
        /// </summary>
        public CatalogItemReservationType ReservationType
        {
            get { return _catalogItem?.ReservationType ?? CatalogItemReservationType.None; }
        }

        /// <summary>
        /// Gets the date the publication was cataloged. If the cataloged date is default, this will be default
        /// </summary>
        public DateTimeOffset? CatalogedDate 
        {
            // The generally available date takes precedence over the cataloged date. Null when
            // there is no catalog entry.
            get { return _catalogItem?.GenerallyAvailableDate ?? _catalogItem?.CatalogedOn;}
        }

        /// <summary>
        /// When the pubmedia file was "marked as ga", it will have this date. This is sort of a manual unreserve that we do for catalog changes.
        /// For clickable items like upgrading to a most current item or the inital download event we want this being set first then firing
        /// the most current check. Typically this is "tomorrow" by convention but could be any date/time in the future.
        /// </summary>
        public DateTimeOffset? GenerallyAvailableDate
        {
            get { return _catalogItem?.GenerallyAvailableDate; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance (publication) is within the "generally available" window
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is generally available; otherwise, <c>false</c>.
        /// </value>
        public bool IsGenerallyAvailable
        {
            // With no catalog entry or no GA date, MinValue is used, so the item always counts as
            // available.
            get { return DateTimeOffset.UtcNow >= (_catalogItem?.GenerallyAvailableDate ?? DateTimeOffset.MinValue); }
        }

        /// <summary>
        /// Gets the file size of the publication's jwpub or jwpub bundle file
        /// </summary>
        /// <value>
        /// Either the cataloged or the local publication card can provide this datum depending on which one is available
        /// </value>
        public long FileSize 
        {
            get { return _catalogItem?.Size ?? PublicationCard.ExpandedSize; }
        }

        /// <summary>
        /// Gets a boolean indicating whether this publication has an existing cataloged version
        /// </summary>
        public bool IsCataloged
        {
            get { return _catalogItem != null; }
        }

        /// <summary>
        /// Gets a boolean indicating whether this publication is out of date compared to the catalog.
        /// </summary>
        public bool IsOutOfDate
        {
            get 
            {
                if (_catalogItem != null)
                {
                    // A lifted comparison with a null card date yields false, so an item that is
                    // not installed is not reported as out of date.
                    return _catalogItem.LastModified > PublicationCard?.LastModified;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether this publication is a periodical publication
        /// </summary>
        public bool IsPeriodical
        {
            get { return (_catalogItem?.PublicationKey.IssueTagNumber ?? PublicationCard.PublicationKey.IssueTagNumber) > 0; }
        }        

        /// <summary>
        /// Gets a boolean indicating whether this publication is on the local file system
        /// </summary>
        public bool IsLocal
        {
            get { return PublicationCard != null; }
        }

        /// <summary>
        /// Gets a boolean indicating whether this item is media that can be played
        /// </summary>
        public bool IsMedia
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the catalog image assets that are available for the combined publication image object
        /// </summary>
        public ImmutableList<ICatalogImageAsset> CatalogImageAssets
        {
            get { return _catalogItem?.ImageAssets ?? ImmutableList<ICatalogImageAsset>.Empty; }
        }

        /// <summary>
        /// Updates the library publication item with information from the installation status change event
        /// </summary>
        /// <param name="e">The installation status change event argument</param>
        public void Update(InstallationStatusUpdate e)
        {
            Requires.Argument(e.Status == InstallationStatus.Installed || e.Status == InstallationStatus.Uninstalled, nameof(InstallationStatusUpdate.Status), "This should only be called when a media item is transitioning to installed or uninstalled");

            //// This should be the local publication card instance after the media has been installed. or null when uninstalled
            PublicationCard = e.PublicationCard;
        }

        /// <summary>
        /// Returns a string describing this item, useful when debugging.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Throws when there is neither a catalog entry nor a card.
            return _catalogItem?.Identifier ?? PublicationCard.ToString();
        }

        /// <summary>
        /// Gets the aggregate publication + media file size. When the local version is out of date or we don't have a local version available,
        /// this is the publication's file size only.
        /// </summary>
        /// <param name="mediaCollection">An instance of the IMediaCollection</param>
        /// <returns>
        /// The installation size for jwpub and associated media
        /// </returns>
        public AsyncLazy<long> GetAggregateDownloadSizeAsync(IMediaCollection mediaCollection)
        {
            Requires.NotNull(mediaCollection, nameof(mediaCollection));

            // With a stale or missing local copy, only the publication size counts, because
            // attached media is not fetched with it.
            if (IsOutOfDate || PublicationCard == null)
            {
                return _aggregateDownloadSize = new AsyncLazy<long>(() => FileSize);
            }

            return _aggregateDownloadSize = new AsyncLazy<long>(async () =>
            {
                var associatedMediaItems = await mediaCollection.GetMediaCardsAsync<IMediaCard>(PublicationCard.PublicationKey).ConfigureAwait(false);
                // Adds every local media card under the publication key to the publication size.
                // For example, media of 300 and 200 plus a publication of 50 gives 550.
                return associatedMediaItems.Sum(q => q.FileSize) + FileSize;
            });
        }        
    }
}

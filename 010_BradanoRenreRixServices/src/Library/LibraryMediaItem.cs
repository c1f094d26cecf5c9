using System;
using System.Collections.Immutable;
using System.Linq;
using Validation;
using Bradano.RenreRix.Meps.Catalog;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.FilenameParsing;
using System.IO;

namespace Bradano.RenreRix.Services.Library
{
    /// <summary>
    /// Wraps a catalog video/audio item as well as an optional local media card instance
    /// </summary>
    public class LibraryMediaItem : ILibraryMediaItem, ILibraryItem
    {
        /// <summary>
        /// Null when the item was built from a local media card alone. Every property that falls
        /// back to MediaCard relies on that card being set in that case.
        /// </summary>
        private readonly ICatalogMediaItem _catalogItem;

        /// <summary>
        /// Constructs a cataloged item with a local file card.
        /// </summary>
        /// <param name="catalogItem">The current cataloged item</param>
        /// <param name="mediaCard">Local media card. Contains the file path and other package properties</param>
        public LibraryMediaItem(
            ICatalogMediaItem catalogItem,
            IMediaCard mediaCard)
        {
            Requires.NotNull(catalogItem, nameof(catalogItem));
            Requires.NotNull(mediaCard, nameof(mediaCard));
            _catalogItem = catalogItem;
            MediaCard = mediaCard;
        }

        /// <summary>
        /// Constructs a cataloged media item with no local media card instance. Item awaiting user confirmation to download
        /// </summary>
        /// <param name="catalogItem">The current cataloged item</param>
        public LibraryMediaItem(ICatalogMediaItem catalogItem)
        {
            Requires.NotNull(catalogItem, nameof(catalogItem));
            _catalogItem = catalogItem;
        }

        /// <summary>
        /// Constructs a media item for which we have no catalog entry but do have a local media card
        /// </summary>
        /// <param name="mediaCard">Local media card. Contains the file path and other package properties</param>
        public LibraryMediaItem(IMediaCard mediaCard)
        {
            Requires.NotNull(mediaCard, nameof(mediaCard));
            MediaCard = mediaCard;
        }

        //Derived Properties
        /// <summary>
        /// Gets info about the locally downloaded media file. Needs to be updated when the local file changes.
        /// </summary>
        /// <value>
        /// May return null when the locally downloaded file has been redownloaded and the metadata hasn't been parsed yet.
        /// The caller needs to "nullcheck" to make sure
        /// </value>
        public IMediaCard MediaCard { get; private set; }

        /// <summary>
        /// Gets the media key. Prefers catalog item value in case the method that created this doesn't pass a media card. This could happen if the user selected to download
        /// an update of the current media package and, at the moment, the local media card variable is null.
        /// </summary>
        /// <value>
        /// The media key.
        /// </value>
        public MediaKey MediaKey
        {
            // Throws when there is no catalog entry and MediaCard has been cleared by Update with
            // an uninstalled status. The other fallback properties fail the same way.
            get { return _catalogItem?.MediaKey ?? MediaCard.MediaKey; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance represents an audio file to be downloaded or currently downloaded in the library
        /// </summary>
        /// <value>
        /// The source of the item. Either cataloged or the local media card can provide this metadata.
        /// </value>
        public bool IsAudio
        {
            get { return MediaKey.MediaType == MediaType.Audio; }
        }

        /// <summary>
        /// Gets a boolean indicating whether this instance represents a video
        /// </summary>
        /// <value>
        /// The source of the item. Either cataloged or the local media card can provide this metadata.
        /// </value>
        public bool IsVideo
        {
            get { return MediaKey.MediaType == MediaType.Video; }
        }

        /// <summary>
        /// Gets how long it takes to play the media file
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public TimeSpan Duration
        {
            get
            {
                return _catalogItem == null
                    ? MediaCard.Duration
                    : _catalogItem.Duration;
            }
        }

        /// <summary>
        /// Gets the video's height in pixels
        /// </summary>
        /// <value>
        /// The height of the frame.
        /// </value>
        public int FrameHeight
        {
            get
            {
                var videoCard = MediaCard as IVideoCard;
                return videoCard != null ? videoCard.FrameHeight : 0;
            }
        }

        /// <summary>
        /// Gets the video's width in pixels
        /// </summary>
        /// <value>
        /// The width of the frame.
        /// </value>
        public int FrameWidth
        {
            get
            {
                var videoCard = MediaCard as IVideoCard;
                return videoCard != null ? videoCard.FrameWidth : 0;
            }
        }

        /// <summary>
        /// Gets the source of the video. Could be a prerecorded meeting, conference program, district keynote presentation, music and songs, dance, or other
        /// </summary>
        /// <value>
        /// The source of the item. Either cataloged or the local media card can provide this metadata.
        /// </value>
        public MediaSource Source
        {
            get { return _catalogItem == null ? MediaCard.Source : _catalogItem.Source; }
        }

        /// <summary>
        /// Video and audio don't have a pubtype, so we infer the "pubtype" from the media type when there is no catalog entry.
        /// </summary>
        /// <value>
        /// The type of the publication.
        /// </value>
        public PublicationType PublicationType 
        {
            get 
            {
                // With no catalog entry the type comes from the media type: 11 for video and 15
                // for everything else, audio included.
                return _catalogItem?.PublicationType ?? PublicationType.FromValue(MediaKey.MediaType == Meps.JWMedia.MediaType.Video ? 11 : 15);
            }
        }

        /// <summary>
        /// Gets the publication key. 
        /// </summary>
        /// <value>
        /// The publication key.
        /// </value>
        public IPublicationKey PublicationKey 
        {
            get 
            {
                // A card with no key symbol gives a null key rather than a key made from language
                // and issue alone.
                return _catalogItem?.PublicationKey ?? (MediaCard.MediaKey.KeySymbol == null ? (IPublicationKey)null : new PublicationKey(MediaCard.MediaKey.MepsLanguage, MediaCard.MediaKey.KeySymbol, MediaCard.MediaKey.IssueTagNumber));
            }
        }

        /// <summary>
        /// Gets the media language. Either cataloged or the local media card can provide this metadata.
        /// </summary>
        /// <value>
        /// The media language.
        /// </value>
        public int MepsLanguage
        {
            get { return MediaKey.MepsLanguage; }
        }

        /// <summary>
        /// Gets the issue year (using the media key). If the issue year is not available the value is 0
        /// </summary>
        /// <value>
        /// The issue year.
        /// </value>
        public int IssueYear
        {
            get 
            {
                // A zero or negative issue tag means no issue, so the year is reported as 0.
                if (MediaKey.IssueTagNumber <= 0)
                {
                    return 0;
                }

                // Integer division keeps the leading digits. For example, 20230600 / 10000 gives
                // 2023.
                return MediaKey.IssueTagNumber / 10000;
            }
        }

        /// <summary>
        /// Gets the issue title if any
        /// </summary>
        /// <value>
        /// The issue title.
        /// </value>
        public string IssueTitle
        {
            get { return _catalogItem?.IssueTitle; }
        }

        /// <summary>
        /// Gets the title of the video
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title
        {
            get 
            {
                return _catalogItem?.MediaAssetTitle ?? MediaCard.Title;
            }
        }

        /// <summary>
        /// Gets the short title.
        /// </summary>
        /// <value>
        /// The short title.
        /// </value>
        public string ShortTitle 
        {
            get { return _catalogItem?.ShortTitle; }
        }

        /// <summary>
        /// Gets the reservation type of this media item.
        /// </summary>
        public CatalogItemReservationType ReservationType
        {
            get { return _catalogItem?.ReservationType ?? CatalogItemReservationType.None; }
        }

        /// <summary>
        /// Gets the date the publication was cataloged. If the cataloged date is default, this will be default
        /// </summary>
        /// <value>
        /// The cataloged date.
        /// </value>
        public DateTimeOffset? CatalogedDate 
        {
            // The generally available date takes precedence over the cataloged date. Null when
            // there is no catalog entry.
            get { return _catalogItem?.GenerallyAvailableDate ?? _catalogItem?.CatalogedOn; }
        }

        /// <summary>
        /// When the pubmedia file was "marked as ga", it will have this date. This is sort of a manual unreserve that we do for catalog changes.
        /// For clickable items like upgrading to a most current item or the inital download event we want this being set first then firing
        /// the most current check. Typically this is "tomorrow" by convention but could be any date/time in the future.
        /// </summary>
        /// <value>
        /// The generally available date.
        /// </value>
        public DateTimeOffset? GenerallyAvailableDate 
        {
            get { return _catalogItem?.GenerallyAvailableDate; }
        }

        /// <summary>
        /// Gets the file size of the media file. Either the cataloged or the local media card can provide this metadata depending on which one is available
        /// </summary>
        /// <value>
        /// Either the cataloged or the local media card can provide this datum depending on which one is available
        /// </value>
        public long FileSize 
        {
            get { return _catalogItem?.Size ?? MediaCard.FileSize; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance (media item) has an existing cataloged version.
        /// </summary>
        public bool IsCataloged
        {
            get { return _catalogItem != null; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is within the "generally available" window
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
        /// Gets a boolean indicating whether this media item is out of date compared to the catalog.
        /// </summary>
        public bool IsOutOfDate
        {
            get
            {
                if (_catalogItem != null)
                {
                    FilenameInfo info;
                    // A local file whose name parses with a non-empty edition is never reported as
                    // out of date, whatever the dates say.
                    if (MediaCard != null && FilenameParser.TryParse(Path.GetFileName(MediaCard.FilePath), out info) && !string.IsNullOrEmpty(info.Edition))
                    {
                        return false;
                    }

                    // A missing or default modified date on the card counts as not out of date, so
                    // an unset date never triggers an update.
                    return MediaCard?.ModifiedDateTime != null && MediaCard.ModifiedDateTime != default(DateTimeOffset)
                        ? MediaCard?.ModifiedDateTime < _catalogItem.LastModified
                        : false;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether this publication is a periodical publication
        /// </summary>
        public bool IsPeriodical
        {
            get { return MediaKey.IssueTagNumber > 0; }
        }

        /// <summary>
        /// Gets a boolean indicating whether this publication is on the local file system
        /// </summary>
        public bool IsLocal 
        {
            get { return MediaCard != null; }
        }

        /// <summary>
        /// Gets a boolean indicating whether this item is media that can be played
        /// </summary>
        public bool IsMedia
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the catalog image assets that are available for the combined publication image object
        /// </summary>
        public ImmutableList<ICatalogImageAsset> CatalogImageAssets
        {
            get { return _catalogItem?.ImageAssets ?? ImmutableList<ICatalogImageAsset>.Empty; }
        }

        /// <summary>
        /// Updates the library media item with information from the installation status change event
        /// </summary>
        /// <param name="e">The installation status change event argument</param>
        public void Update(InstallationStatusUpdate e)
        {
            // Only installed or uninstalled transitions are accepted. Any other status throws.
            Requires.Argument(e.Status == InstallationStatus.Installed || e.Status == InstallationStatus.Uninstalled, nameof(InstallationStatusUpdate.Status), "This should only be called when a media item is transitioning to installed or uninstalled");

            //// This should be the local media card instance after the media has been installed. or null when uninstalled
            MediaCard = e.MediaCard;                      
        }

        /// <summary>
        /// Returns a string describing this item, useful when debugging.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Prefers the card's text, then the catalog identifier, then the type name.
            return MediaCard?.ToString() ?? _catalogItem?.Identifier ?? base.ToString();
        }
    }
}

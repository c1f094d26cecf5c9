/*
 * Resolves pictures for publications, catalog items, mediator locations and playlist document or
 * chapter locations, returning either a file path or an opened stream. Local lookups ask the
 * publication collection for image records, let the graphics service pick the size closest to the
 * requested one, and then confirm the file through file storage. Remote lookups hand a chosen URL
 * to the remote image cache. OpenBestImageAsync tries a video frame thumbnail first, then a
 * songbook mediator image, and then an installed document tile. Most paths turn failures into a
 * null path, a null stream or false rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommonServiceLocator;
using Splat;
using Bradano.RenreRix.App;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.IO;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Utility;
using Bradano.RenreRix.Services.Display;
using Bradano.RenreRix.Services.Extensions;
using Bradano.RenreRix.Services.Images;
using Bradano.RenreRix.Services.Mediator;
using Bradano.RenreRix.Services.Userdata;
using Bradano.Meps.Jwpub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Jwpub.Manifest;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.Meps.XPlat.Core.Gatekeeper;
using Bradano.Meps.XPlat.IO;
using Image = Bradano.Meps.Jwpub.Manifest.Image;

namespace Bradano.RenreRix.Services.Meps.Images
{
    public partial class ImageLocatorService : IImageLocatorService, IEnableLogger, IGatekeeperClient
    {
        private readonly IRemoteImageCache _remoteImageCache;
        private readonly IPublicationCollection _publicationCollection;
        private readonly IRenviniaMediator _mediator;
        private readonly IMediaCollection _mediaCollection;
        private readonly IGraphicsService _graphicsService;
        private readonly IFileStorage _fileStorage;

        /// <summary>
        /// Any argument left null is fetched from ServiceLocator.Current, so the locator must be
        /// configured before construction whenever a dependency is omitted; an argument that is
        /// supplied replaces that lookup.
        /// </summary>
        public ImageLocatorService
        (
            IRemoteImageCache remoteImageCache     = null,
            IPublicationCollection publicationCollection = null,
            IRenviniaMediator mediator = null,
            IMediaCollection mediaCollection = null,
            IGraphicsService graphicsService = null,
            IFileStorage fileStorage = null
        )
        {
            _remoteImageCache = remoteImageCache ??
                                ServiceLocator.Current.GetInstance<IRemoteImageCache>();
            _publicationCollection = publicationCollection ??
                                     ServiceLocator.Current.GetInstance<IPublicationCollection>();
            _mediator = mediator ??
                        ServiceLocator.Current.GetInstance<IRenviniaMediator>();
            _mediaCollection = mediaCollection ??
                               ServiceLocator.Current.GetInstance<IMediaCollection>();
            _graphicsService = graphicsService ??
                               ServiceLocator.Current.GetInstance<IGraphicsService>();
            _fileStorage = fileStorage ??
                           ServiceLocator.Current.GetInstance<IFileStorage>();
        }

        /// <summary>
        /// This is a case-sensitive substring test on the name, so any filename containing either
        /// marker counts as a generic tile; a null filename throws rather than returning false.
        /// </summary>
        public static bool IsGenericTile(string filename) =>
            filename.Contains("generic_tile") ||
            filename.Contains("km_tile");

        public IObservable<string> LocateImage
        (
            IPublicationCard pubCard,
            SizeF desiredLogicalSize
        )
        {
            // Picks the image shape from the requested box: a ratio of 2.5 gives Wpc, 1.5 gives
            // Wsc, and 1 or less gives Sqr; exactly 2 falls to Wsc because both tests are strict.
            ImageType GetImageTypeForAspectRatio(double ratio) =>
                ratio switch
                {
                    _ when ratio > 2 => ImageType.Wpc,
                    _ when ratio > 1 => ImageType.Wsc,
                    _ => ImageType.Sqr
                };

            // The Catch only covers errors raised through the returned observable; a null card
            // throws in the overload below before any observable exists, so that exception still
            // reaches the caller.
            return LocateImage(
                    pubCard,
                    desiredLogicalSize,
                    GetImageTypeForAspectRatio(desiredLogicalSize.GetAspectRatio()))
                .Catch(Observable.Return<string>(null!));
        }

        public IObservable<string> LocateImage
        (
            IPublicationCard pubCard,
            SizeF desiredLogicalSize,
            ImageType imageType
        )
        {
            // Both a null card and a card with a null key end here, and the throw is synchronous.
            var pubKey = pubCard?.PublicationKey ??
                         throw new ArgumentNullException(nameof(pubCard.PublicationKey));

            async Task<string> FindLocalImage()
            {
                var imageInfos = await _publicationCollection.GetImageInfosAsync(pubKey, imageType)
                                                             .ConfigureAwait(false);
                // No records of the requested type means no local image, which is reported as null
                // rather than as an error.
                if(imageInfos == null ||
                   !imageInfos.Any())
                {
                    return null;
                }

                // Images are keyed by pixel size; two records with the same width and height make
                // ToDictionary throw, and the Catch on the returned observable turns that into a
                // null path.
                var imageLookup = imageInfos.ToDictionary
                (
                    image => new Size(image.Width, image.Height)
                );
                
                var bestMatch = _graphicsService.FindBestMatch
                (
                    imageLookup.Keys,
                    desiredLogicalSize
                );

                // The size returned by FindBestMatch must be one of the keys passed in; any other
                // size throws KeyNotFoundException, which also ends as null.
                var imageInfo      = imageLookup[bestMatch];
                var pubDirectory   = imageInfo.Uri.ToString();
                var imageFilename  = Path.GetFileName(pubDirectory);
                if(IsGenericTile(imageFilename))
                {
                    return null;
                }

                // Rebuilds a relative path from the last folder of the image URI plus its
                // filename; for example a URI ending in pub/x.jpg gives
                // PublicationsFolderPath/pub/x.jpg.
                var relPath =  Path.Combine
                (
                    RenviniaFileStorage.PublicationsFolderPath,
                    Path.GetFileName(Path.GetDirectoryName(pubDirectory)),
                    imageFilename
                );
                // The relative path is returned only when storage finds the file, so callers never
                // receive a path to an image that is not installed.
                return await _fileStorage.GetFile(relPath)
                                         .ConfigureAwait(false) != null
                           ? relPath
                           : null;
            }

            // The lookup runs on the default scheduler, and any exception inside it becomes a
            // single null value.
            return Observable.FromAsync
                       (
                           () => FindLocalImage(), Scheduler.Default)
                       .Catch(Observable.Return<string>(null!));
        }

        public Task<bool> CheckHasImageTypeAsync(IPublicationCard pubCard, ImageType imageType)
        {
            var pubKey = pubCard?.PublicationKey;
            if (pubKey == null)
            {
                throw new ArgumentNullException(nameof(pubCard.PublicationKey));
            }

            Task<IEnumerable<ImageInfo>> SearchMimicryKeys() =>
                _publicationCollection.GetImageInfosAsync(pubKey, imageType);

            // A null record list makes Any throw, and the Catch turns that error, like any other
            // failure, into false.
            return Observable.FromAsync(() => SearchMimicryKeys(), Scheduler.Default)
                             .Select(images => images.Any())
                             .Catch(Observable.Return(false))
                             .ToTask();
        }

        public IObservable<string> LocateImage
        (
            ICatalogPublication catalogItem,
            SizeF desiredLogicalSize
        )
        {
            // Unlike the publication-card overload, this match also passes the requested aspect
            // ratio to the graphics service.
            IImageAsset FindBestMatch(IEnumerable<IImageAsset> imageAssets,
                                      SizeF                    desiredSize)
            {
                var imageLookup = imageAssets.ToDictionary(image => new Size(image.Width, image.Height));
                var bestMatch = _graphicsService.FindBestMatch(imageLookup.Keys.ToArray(),
                                                               desiredSize,
                                                               desiredSize.GetAspectRatio());
                return imageLookup[bestMatch];
            }

            IObservable<string> FetchImage(IEnumerable<IImageAsset> images) =>
                images.Any()
                    ? _remoteImageCache.FetchImage(FindBestMatch(images, desiredLogicalSize)
                                                       .Location)
                    : Observable.Return<string>(null!);

            // Only the first set of images emitted by the catalog item is used; with no Catch
            // here, errors from the image source or the remote cache reach the subscriber.
            return catalogItem != null
                       ? catalogItem.Images
                                    .Take(1)
                                    .SelectMany(FetchImage)
                       : Observable.Return<string>(null!);
        }

        public async Task<Stream> OpenBestImageAsync
        (
            PublicationLocation         publication,
            DocumentLocation            docLocation,
            PlaylistItemParagraphMarker firstMarker = null
        )
        {
            // only check for presence of single frame of video if segment is known to represent a video
            if(firstMarker != null)
            {
                // The thumbnail is sized 445x250 at quality 80; when one is made it is the image,
                // otherwise the image stream below is located.
                var videoMarker = firstMarker;
                // The video key is built from the same document location, so only a video tied to
                // that document is used for the thumbnail.
                var artifactKey = publication.BuildMediaKey(docLocation, MediaType.Video);

                var video = await _mediaCollection.GetMediaCardAsync(artifactKey);
                if(video != null)
                {
                    // The frame is taken at the marker's start time; a null thumbnail falls
                    // through to the still-image lookups below.
                    var thumbnail = await VideoSourceEx.CreateThumbnailAsync(
                        video.FilePath, 
                        videoMarker.MarkerStartTime, 
                        445, 
                        250, 
                        compression: 80).ConfigureAwait(false);
                    if(thumbnail != null)
                        return thumbnail;
                }
            }

            // Songbook publications take their image from the mediator by language, symbol and
            // track instead of from an installed tile.
            if(publication?.ToPublicationKey().IsSongbook() == true)
            {
                // Awaiting the observable yields its last value, and OpenBestImage's
                // DefaultIfEmpty makes that null instead of an exception when nothing is found.
                return await OpenBestImage(
                    new MediatorLocation(docLocation.MepsLanguage, publication.KeySymbol, null, null, 
                        docLocation.Track));
            }

            var tileFile = await LocateInstalledDocumentTileImage(publication, docLocation);
            return tileFile != null
                ? await tileFile.OpenRead().ConfigureAwait(false)
                : null;
        }

        public async Task<Stream> OpenBestImageAsync
        (
            PublicationLocation            publication,
            BibleChapterLocation           chapter,
            PlaylistItemVerseMarker firstMarker = null
        )
        {
            // only check for presence of single frame of video if segment is known to represent a video
            if(firstMarker != null)
            {
                var videoMarker = firstMarker;
                var artifactKey = publication.BuildMediaKey(chapter, MediaType.Video);

                var video = await _mediaCollection.GetMediaCardAsync(artifactKey);
                if(video != null)
                {
                    var thumbnail = await VideoSourceEx.CreateThumbnailAsync(
                        video.FilePath, 
                        videoMarker.MarkerStartTime, 
                        445, 
                        250, 
                        compression: 80).ConfigureAwait(false);
                    if(thumbnail != null)
                        return thumbnail;
                }
            }
            
            // Chapters have no document location, so the tile lookup receives null for it.
            var tileFile = await LocateInstalledDocumentTileImage(publication, null);
            return tileFile != null
                ? await tileFile.OpenRead().ConfigureAwait(false)
                : null;

        }

        /// <summary>
        /// Null paths from media items without an image are dropped before opening, and an empty
        /// result becomes a single null stream.
        /// </summary>
        public IObservable<Stream> OpenBestImage(MediatorLocation location) =>
            FetchImage(location)
                .Where(path => path != null)
                .Select(path => File.OpenRead(path))
                .DefaultIfEmpty();

        private IObservable<string> FetchImage(MediatorLocation location) =>
            _mediator.FindMediaItem(location)
                      .SelectMany(mediaItem =>
                       {
                           // The full-size square image is preferred, with the smaller square
                           // image as fallback; a missing media item or image set gives null.
                           string uriString = mediaItem?.Images switch
                           {
                               {} images => images.SquareFullSizeImageUrl ??
                                            images.SquareImageUrl ??
                                            null,
                               _ => default
                           };

                           // A null URL emits a single null path instead of calling the remote
                           // cache.
                           return uriString switch
                           {
                               var uri when uri != null => _remoteImageCache.FetchImage(new Uri(uri)),
                               _ => Observable.Return(default(string)),
                           };
                       });

        /// <summary>
        /// Materialises the manifest images of one type into a list, so the filter runs once.
        /// </summary>
        private IEnumerable<Image> GetImages(IPublication publication, ImageType type) =>
            publication.Manifest.Publication.Images.Where(image => image.Type == type)
                       .ToList();

        /// <summary>
        /// Returns the first image multimedia of the document whose category is Illustration, or
        /// null when the document has none.
        /// </summary>
        private Multimedia FindDocumentTileImage(IPublication publication, int mepsDocumentId) =>
            publication.GetDocumentMultimedia(
                                            publication.FindDocumentById(mepsDocumentId).MepsDocumentId,
                                            MajorMediaType.Image)
                       .Select(reference => reference.Multimedia)
                       .FirstOrDefault(mm => mm.CategoryType == MultimediaCategory.Illustration);

        /// <summary>
        /// Builds a path under the publications folder using the publication's own folder name, in
        /// contrast to the URI-derived folder used in FindLocalImage.
        /// </summary>
        private string GetPubAbsolutePath(IPublication publication, string relativePath)
        {
            return Path.Combine
            (
                RenviniaFileStorage.PublicationsFolderPath,
                publication.JwpubFolderName,
                relativePath
            );
        }
    }
}
